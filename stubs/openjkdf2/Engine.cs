// Stand-in for the OpenJKDF2 engine (openjkdf2-64.exe), which is not to be had here:
// it prints the folder it was started in and its OPENJKDF2_ROOT, and ends.
using System;

namespace ModLauncher {
static class Engine {
  static void Main() { Console.WriteLine("OpenJKDF2 stand-in started in "+Environment.CurrentDirectory+" with OPENJKDF2_ROOT "+Environment.GetEnvironmentVariable("OPENJKDF2_ROOT")+"."); }
}
}
