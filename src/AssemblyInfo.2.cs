using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("BagOfHolding")]
[assembly: AssemblyProduct("BagOfHolding")]
[assembly: Guid("39b61738-7b10-49bf-8644-7f5432873eb3")]

[assembly: AssemblyVersion("1.1.2.0")]
[assembly: AssemblyFileVersion("1.1.2.0")]
