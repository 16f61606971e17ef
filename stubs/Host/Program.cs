/*
 * Stand-in for the Windows desktop runtime: invokes the program's own entry point with this
 * process's arguments, on plain .NET with the stand-in assemblies beside it.
 */
using BrivoRo.Core;

typeof(SummaryWriter).Assembly.EntryPoint!.Invoke(null, new object[] { args });
