// Hands the command-line arguments to Tallelor.CommandLine.Execute.
Tallelor.CommandLine.Execute(args);
