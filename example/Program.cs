// The host's part: fills the stand-in database from FILE, runs the script as the host does and
// writes the rows back to FILE.
using System.IO;
using Dynamics.AX.Application;
using Microsoft.Dynamics.Ax.Xpp;

Database.Load(File.ReadAllLines(args[0]));
LACCustomScript_LACTestFlowDuplicateFix.main(new Args());
File.WriteAllLines(args[0], Database.Lines());
