using EvbeDex.Common.Text;

namespace EvbeDex.ZallaLio.Mime {
    /// <summary>
    /// Delegate method invoked when items have been modified in a FieldCollection
    /// </summary>
    public delegate void FieldCollectionModifiedDelegate();
}
