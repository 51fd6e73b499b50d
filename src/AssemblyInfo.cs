using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: ComVisible(false)]
[assembly: AssemblyCompany("Zallalia")]
[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyDescription("Zallalia Jingle Player")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: AssemblyInformationalVersion("1.0.0")]
[assembly: AssemblyProduct("Zallalia Jingle Player")]
[assembly: AssemblyTitle("Zallalia.JinglePlayer")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: NeutralResourcesLanguage("en")]
[assembly: InternalsVisibleTo("Zallalia.JinglePlayer.Tests")]
