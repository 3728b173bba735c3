[assembly: System.Reflection.AssemblyVersion("1.0.3953.18953")]
[assembly: System.Reflection.AssemblyFileVersion("1.0.3953.18953")]
[assembly: System.Reflection.AssemblyInformationalVersion("902.d810fd2b7227a09e939ad3c3b646fcc17b6de560")]
