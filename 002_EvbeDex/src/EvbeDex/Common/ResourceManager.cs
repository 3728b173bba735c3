namespace EvbeDex.Common
{
	/// <summary>
	/// Text shared by the libraries, from the GlobalResources file shipped in this assembly.
	/// </summary>
	public static class ResourceManager
	{
		private static readonly System.Resources.ResourceManager resources =
			new System.Resources.ResourceManager("EvbeDex.Common.GlobalResources", typeof(ResourceManager).Assembly);

		/// <summary>
		/// The text of a resource id such as "@Daily"; the id itself when there is none
		/// </summary>
		public static string GetGlobalResourceString(string resourceId)
		{
			return resources.GetString(resourceId.TrimStart('@')) ?? resourceId;
		}
	}
}
