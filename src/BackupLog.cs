/*
 * Archives and then deletes log files once too many build up in a source folder, and reports each
 * step through the onMessage event. The constructor checks the source folder and creates the
 * destination folder. doWork then lists the matching files, picks which ones go into a timestamped
 * zip, saves the zip and deletes only the archived files. The DotNetZip progress and error
 * callbacks are attached only for that one run, and all of them feed text into the same doMessage
 * channel.
 */
using System;
using System.Collections.Generic;
using Ionic.Zip;
using System.IO;

namespace BackupLogs
{
  public class BackupLog
  {
    /// <summary>
    /// Archiving starts only when the file count is strictly greater than this, so exactly 50
    /// matching files are left alone.
    /// </summary>
    private const int maxFile = 50;

    private readonly string srcPath;
    private readonly string dstPath;
    private readonly string nameFileLog;
    private readonly string extension;
    private readonly string nameFolder_Archive;

    
    public delegate void MethodMessage(String msg);
    public event MethodMessage onMessage;


    /// <summary>
    /// The fields are assigned first, then a missing source folder throws, while a missing
    /// destination folder is simply created.
    /// </summary>
    public BackupLog(String srcPath, String dstPath, String nameFileLog, String extension, string nameFolder_Archive = "Logs")
    {
      this.srcPath = srcPath;
      this.dstPath = dstPath;
      this.nameFileLog = nameFileLog;
      this.extension = extension;
      this.nameFolder_Archive = nameFolder_Archive;

      if (!Directory.Exists(srcPath))
        throw new DirectoryNotFoundException("Отсутствует путь на диске: "+srcPath);

      if (!Directory.Exists(dstPath))
        Directory.CreateDirectory(dstPath);
    }


    /// <summary>
    /// Callers should subscribe to onMessage before calling this, because every step is reported
    /// only through that event.
    /// </summary>
    public void doWork()
    {
      doMessage("BackupLog: Execute");

      List<String> ignore = new List<String>();
      
      // nameFileLog is used as the search pattern, so it may contain wildcards, and the search
      // stays in the top folder.
      String[] files = Directory.GetFiles(srcPath, nameFileLog);
      doMessage("Кол-во "+files.Length);
      if (files.Length > maxFile)
      {
        DateTime currDate = DateTime.Now;
        // Each part after the year is padded to two digits, so month 3 becomes "03", giving a
        // yyyyMMdd_HHmmss.zip name.
        String zipName = String.Format("{0}{1,2:00}{2,2:00}_{3,2:00}{4,2:00}{5,2:00}.zip", currDate.Year, currDate.Month, currDate.Day, currDate.Hour, currDate.Minute, currDate.Second);
        
        using (ZipFile zip = new ZipFile())
        {
          try
          {
            zip.ReadProgress += zip_ReadProgress;
            zip.SaveProgress += zip_SaveProgress;
            zip.ZipError += zip_ZipError;
            
            foreach (String fName in files)
            {
              // When "toArchive" is true, the file goes into the archive. When it is false, the file
              // is kept in place.
              Boolean toArchive = false;
              FileInfo fInfo = new FileInfo(fName);
              doMessage("файл: "+fInfo.Name);
              // With extension "log" and a file named "<year>app.log.<year>01", the name starts
              // with the year, and Extension ".<year>01" does not start with ".log". The ".log."
              // match then gives index+4, the second dot, so ".<year>01" starts with "."+year and
              // the file is archived.
              if (!fInfo.Name.StartsWith(currDate.Year.ToString()))
                toArchive = true;
              else if (!fInfo.Extension.StartsWith("."+extension))
              {
                int index = fInfo.Name.IndexOf("."+extension+".");

                if (index >= 0)
                {
                  String strYear = fInfo.Name.Substring(index + extension.Length + 1);
                  if (strYear.StartsWith("." + currDate.Year.ToString()))
                    toArchive = true;
                }
              }
            


              if (toArchive)
              {
                doMessage("Добавляем в архив");
                // The second argument places the entry under that folder name inside the zip.
                zip.AddItem(fName, nameFolder_Archive);                
              }
              else
              {
                doMessage("Пропускаем");
                ignore.Add(fName);
              }
            }

            try
            {
              doMessage("Сохраняем архив:"+zipName);
              // Setting -1 turns off DotNetZip's parallel deflate, so entries are compressed on
              // one thread.
              zip.ParallelDeflateThreshold = -1;
              zip.Save(Path.Combine(dstPath, zipName));

              doMessage("Удалим логи");
              // Deletion runs only after Save returns, so a failed save leaves every source file
              // in place.
              foreach (String fName in files)
              {
                // Skipped files were never added to the zip, so they must survive.
                if (ignore.Contains(fName))
                  continue;

                doMessage("файл: "+fName);
                File.Delete(fName);
              }
            }
            catch (Exception e)
            {
              doMessage("Ошибка при сохранении архива.\r\n" + e.Message);
            }
          }
          finally
          {
            zip.ZipError -= zip_ZipError;
            zip.SaveProgress -= zip_SaveProgress;
            zip.ReadProgress -= zip_ReadProgress;
            doMessage("Закроем поток архива.");
            zip.Dispose();
          }
        }
      }
      else
        doMessage("Пропустим архивацию т.к. Кол-во файлов меньше: "+maxFile);


      doMessage("BackupLog: OK");
    }


    void zip_ReadProgress(object sender, ReadProgressEventArgs e)
    {
      doMessage(String.Format("method: zip_ReadProgress; EventType: {0}", e.EventType));
    }

    void zip_ZipError(object sender, ZipErrorEventArgs e)
    {
      // Reports every field of the error, including the exception that DotNetZip hit on the
      // current entry.
      doMessage(String.Format("method:{0}\r\n\tArchiveName: {1}\r\n\tEventType: {3}\r\n\tCurrentEntry: {2}\r\n\tEntriesTotal: {4}\r\n\tBytesTransferred: {5}\r\n\tTotalBytesToTransfer: {6}\r\n\tException: {7}", "zip_ZipError", e.ArchiveName, e.CurrentEntry, e.EventType, e.EntriesTotal, e.BytesTransferred, e.TotalBytesToTransfer, e.Exception));
    }

    void zip_SaveProgress(object sender, SaveProgressEventArgs e)
    {
      // Only the start and the per-entry save stages get detailed output, and every other stage
      // logs just its type.
      switch (e.EventType)
      {
        case ZipProgressEventType.Saving_Started:
          {
            doMessage(String.Format("method: zip_SaveProgress; EventType: {0}\r\n\tArchiveName: {1}", e.EventType, e.ArchiveName));
            break;
          }
        case ZipProgressEventType.Saving_BeforeWriteEntry:
          {
            doMessage(String.Format("method: zip_SaveProgress; EventType: {0}\r\n\tEntriesSaved: {1}\r\n\tEntriesTotal: {2}\r\n\tCurrentEntry: {3}", e.EventType, e.EntriesSaved, e.EntriesTotal, e.CurrentEntry));
            break;
          }
        case ZipProgressEventType.Saving_EntryBytesRead:
          {
            doMessage(String.Format("method: zip_SaveProgress; EventType: {0}\r\n\tBytesTransferred: {1}\r\n\tTotalBytesToTransfer: {2}", e.EventType, e.BytesTransferred, e.TotalBytesToTransfer));
            break;
          }
        case ZipProgressEventType.Saving_AfterWriteEntry:
          {
            doMessage(String.Format("method: zip_SaveProgress; EventType: {0}\r\n\tEntriesSaved: {1}\r\n\tEntriesTotal: {2}\r\n\tCurrentEntry: {3}", e.EventType, e.EntriesSaved, e.EntriesTotal, e.CurrentEntry));
            break;
          }
        default:
          {
            doMessage(String.Format("method: zip_SaveProgress; EventType: {0}", e.EventType));
            break;
          }
      }
    }




    private void doMessage(String message)
    {
      // An event with no subscribers is null, so this check keeps calls with no listener from
      // throwing.
      if (onMessage != null)
        onMessage(message);
    }


  }
}
