// Writes Missing.Value to the console as its only top-level statement.
System.Console.WriteLine(Missing.Value);
