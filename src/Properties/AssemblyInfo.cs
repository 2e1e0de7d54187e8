using System.Reflection;
using System.Runtime.CompilerServices;
using IXVEVO.Landarex.Host.Agent.Properties;

[assembly: AssemblyTitle("IXVEVO Landarex Host Agent")]
[assembly: AssemblyProduct("IXVEVO Display Service")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: ProductReleaseVer("1.0.0")]
[assembly: InternalsVisibleTo("Agent.Tests")]
