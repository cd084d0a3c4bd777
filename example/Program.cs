/*
 * Command-line entry point that builds a BackupLog from four or five arguments, prints its
 * messages to the console and runs it once, printing any exception message instead.
 */
using System;
using BackupLogs;

namespace Example
{
  class Program
  {
    static void Main(string[] args)
    {
      if (args.Length < 4)
      {
        Console.WriteLine("usage: example <source folder> <destination folder> <file pattern> <extension> [<folder in archive>]");
        return;
      }

      try
      {
        // A fifth argument picks the constructor that also takes the folder inside the archive.
        BackupLog backup = args.Length > 4 ? new BackupLog(args[0], args[1], args[2], args[3], args[4]) : new BackupLog(args[0], args[1], args[2], args[3]);
        backup.onMessage += Console.WriteLine;
        backup.doWork();
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
      }
    }
  }
}
