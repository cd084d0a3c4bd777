/*
 * xUnit tests that check BackupLog against throwaway temp folders filled with generated log names.
 * Each test sets up fresh source and destination paths and then asserts what ends up in both
 * folders and in the collected onMessage text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BackupLogs.Tests
{
  public class BackupLogTests
  {
    /// <summary>
    /// Read once per run, so names from logs(year - 1, ...) always fall in an earlier year than
    /// logs(year, ...).
    /// </summary>
    private static readonly int year = DateTime.Now.Year;

    private static string newFolder()
    {
      return Path.Combine(Path.GetTempPath(), "BackupLogTests_" + Guid.NewGuid().ToString("N"));
    }

    // Makes a source folder with the given file names and a destination folder beside it.
    private static (string src, string dst) makeFolders(IEnumerable<string> names)
    {
      string src = newFolder();
      Directory.CreateDirectory(src);
      foreach (string name in names)
        File.WriteAllText(Path.Combine(src, name), name);
      return (src, newFolder());
    }

    private static List<string> logs(int ofYear, int count)
    {
      // The day wraps through 02..28 and then 01 (i = 1 gives "…-01-02_1.log", i = 28 gives
      // "…-01-01_28.log"), so the "_i" suffix keeps names unique.
      return Enumerable.Range(1, count).Select(i => String.Format("{0}-01-{1:00}_{2}.log", ofYear, i % 28 + 1, i)).ToList();
    }

    private static List<string> sourceNames(string src)
    {
      return Directory.GetFiles(src).Select(Path.GetFileName).ToList();
    }

    [Fact]
    public void MissingSourceThrowsAndMissingDestinationIsCreated()
    {
      string dst = newFolder();
      // The missing source is checked before the destination is created, so the constructor leaves
      // no destination folder behind.
      Assert.Throws<DirectoryNotFoundException>(() => new BackupLog(newFolder(), dst, "*.log*", "log"));
      Assert.False(Directory.Exists(dst));

      var (src, dst2) = makeFolders(new string[0]);
      new BackupLog(src, dst2, "*.log*", "log");
      Assert.True(Directory.Exists(dst2));
    }

    [Fact]
    public void MoreThanFiftyFilesPacksOlderAndRotatedLogsAndDeletesThem()
    {
      List<string> older = logs(year - 1, 25);
      // This name has the current year but a rotation suffix, and the test expects it archived
      // along with the older files.
      string rotated = String.Format("{0}-01-10.log.{0}-01-11", year);
      List<string> current = logs(year, 25);
      var (src, dst) = makeFolders(older.Concat(current).Append(rotated));
      List<string> messages = new List<string>();
      BackupLog backup = new BackupLog(src, dst, "*.log*", "log", "Archive");
      backup.onMessage += messages.Add;

      backup.doWork();

      string zipPath = Assert.Single(Directory.GetFiles(dst));
      Assert.Matches(@"^\d{8}_\d{6}\.zip$", Path.GetFileName(zipPath));
      using (ZipArchive zip = ZipFile.OpenRead(zipPath))
        Assert.Equal(older.Append(rotated).Select(n => "Archive/" + n).OrderBy(n => n), zip.Entries.Select(e => e.FullName).OrderBy(n => n));
      Assert.Equal(current.OrderBy(n => n), sourceNames(src).OrderBy(n => n));
      Assert.Equal("BackupLog: Execute", messages.First());
      Assert.Equal("BackupLog: OK", messages.Last());
    }

    [Fact]
    public void ExactlyFiftyFilesAreLeftAlone()
    {
      var (src, dst) = makeFolders(logs(year - 1, 50));

      new BackupLog(src, dst, "*.log", "log").doWork();

      Assert.Empty(Directory.GetFiles(dst));
      Assert.Equal(50, sourceNames(src).Count);
    }

    [Fact]
    public void FailedSaveDeletesNothingAndReportsTheError()
    {
      var (src, dst) = makeFolders(logs(year - 1, 51));
      List<string> messages = new List<string>();
      BackupLog backup = new BackupLog(src, dst, "*.log", "log");
      backup.onMessage += messages.Add;
      // The constructor has already created the destination, so deleting it here makes only the
      // later save fail.
      Directory.Delete(dst);

      backup.doWork();

      Assert.Equal(51, sourceNames(src).Count);
      Assert.Contains(messages, m => m.StartsWith("Ошибка при сохранении архива."));
    }
  }
}
