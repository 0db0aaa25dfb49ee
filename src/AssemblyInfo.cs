[assembly: System.Reflection.AssemblyTitle("BagOfHolding")]
[assembly: System.Reflection.AssemblyVersion("1.1.2.0")]
