using System;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("InjenicoTSM")]
[assembly: CLSCompliant(false)]
[assembly: InternalsVisibleTo("SetupInjenicoTSM")]
