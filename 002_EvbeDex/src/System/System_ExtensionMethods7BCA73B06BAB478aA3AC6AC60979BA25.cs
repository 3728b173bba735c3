namespace System 
{
    //Class to contain extension methods for all c# types
    public static partial class System_ExtensionMethods7BCA73B06BAB478aA3AC6AC60979BA25
    {
    }
}
