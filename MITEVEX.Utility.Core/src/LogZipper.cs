/*
 * Builds a zip of the logger's files for a bug report and returns its path, or null on failure or
 * when nothing was added. ZipLastLog first checks the Logger folder, lists the log and database
 * files to the log, and deletes leftover .enc files. It then suspends Logger through
 * BugReportStart, writes each chosen text log to a .enc copy (optionally bit-inverted), copies
 * database files as .enc, and zips those copies into log.zip. BugReportStop runs in the finally
 * block on every way out, and Dispose removes the .enc copies that stay on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MITEVEX.Utility.Core
{
  public sealed class LogZipper : IDisposable
  {
    /// <summary>
    /// reverse inverts every byte of the text log copies; comFile also takes *.logcom files;
    /// allLogs takes every matching file instead of only the one whose name sorts last.
    /// </summary>
    public string ZipLastLog(bool reverse, bool comFile, bool allLogs)
    {
      Exception lastErr = null;
      string path;
      try
      {
        if (string.IsNullOrWhiteSpace(Logger.Folder))
        {
          Logger.E("Logger not inited");
          return null;
        }
        if (!Directory.Exists(Logger.Folder))
        {
          Logger.E("Logger folder not exists");
          return null;
        }
        // An old log.zip is deleted first because ZipArchiveMode.Create must create the file fresh
        // and fails on an existing one.
        path = Path.Combine(Logger.Folder, "log.zip");
        if (File.Exists(path))
        {
          File.Delete(path);
        }
        foreach (var f in Directory.GetFiles(Logger.Folder))
        {
          var fi = new FileInfo(f);
          Logger.W("Log files: " + f + " " + fi.Length.ToString("N"));
        }
        if (!string.IsNullOrWhiteSpace(Logger.DatabaseFullPath))
        {
          if (!File.Exists(Logger.DatabaseFullPath))
          {
            Logger.E("Can't zip database '" + Logger.DatabaseFullPath + "'");
          }
          var dir = Path.GetDirectoryName(Logger.DatabaseFullPath);
          if (Directory.Exists(dir))
          {
            Logger.W("DB files in " + dir + ": ");
            foreach (var f in Directory.GetFiles(dir))
            {
              var fi = new FileInfo(f);
              Logger.W("DB files: " + f + " " + fi.Length.ToString("N0"));
            }
          }
          else Logger.E("DB files not found. Directory not existent");
        }
        // Stale .enc files must go before zipping: File.Copy below does not overwrite, and
        // FileMode.OpenOrCreate does not truncate an existing copy.
        foreach (var f in Directory.GetFiles(Logger.Folder, "*.enc"))
        {
          Logger.W("Logs cleaning: " + f);
          File.Delete(f);
        }
      }
      catch (Exception ex)
      {
        Logger.E("Failed log zipping checks", ex);
        return null;
      }
      // Create and open a new ZIP file
      try
      {
        Logger.F("Pausing logging");
        // From here Create returns early, so Logger calls until BugReportStop print to the console
        // instead of going to the log files.
        Logger.BugReportStart();
        bool somethingHappend = false;
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
          var all = new List<string>();
          if (allLogs)
            foreach (var f in Directory.GetFiles(Logger.Folder, "*.log"))
              all.Add(f);
          else
          {
            // Picks the path that sorts last by string order, or nothing when the folder has no
            // .log file.
            var last = Directory.GetFiles(Logger.Folder, "*.log").OrderBy(s => s).LastOrDefault();
            if (!string.IsNullOrWhiteSpace(last))
              all.Add(last);
          }
          if (comFile)
          {
            if (allLogs)
              foreach (var f in Directory.GetFiles(Logger.Folder, "*.logcom"))
                all.Add(f);
            else
            {
              var last = Directory.GetFiles(Logger.Folder, "*.logcom").OrderBy(s => s).LastOrDefault();
              if (!string.IsNullOrWhiteSpace(last))
                all.Add(last);
            }
          }
          if (!string.IsNullOrWhiteSpace(Logger.DatabaseFullPath))
          {
            if (allLogs)
            {
              var dir = Path.GetDirectoryName(Logger.DatabaseFullPath);
              if (Directory.Exists(dir))
              {
                var dbs = Directory.GetFiles(dir, "*.db3");
                foreach (var dbf in dbs)
                {
                  all.Add(dbf);
                  Logger.I("Added to zip database " + dbf);
                }
              }
            }
            else
            if (!File.Exists(Logger.DatabaseFullPath))
            {
              Logger.E("Can't zip database '" + Logger.DatabaseFullPath + "'");
            }
            else
            {
              all.Add(Logger.DatabaseFullPath);
              Logger.I("Added to zip database " + Logger.DatabaseFullPath);
            }
          }
          foreach (var f in all)
          {
            // Database files are copied byte for byte, not inverted, into the log folder with an
            // .enc suffix, then zipped under that name.
            if (Path.GetExtension(f).ToUpperInvariant() == ".DB3")
            {
              var dbFile = Path.Combine(Logger.Folder, Path.GetFileName(f) + ".enc");
              File.Copy(f, dbFile);
              archive.CreateEntryFromFile(dbFile, Path.GetFileName(dbFile), CompressionLevel.Optimal);
              Logger.F("Zipped db={Db} into {Zip}", dbFile, path);
              somethingHappend = true;
            }
            else
            {
              // Each text log is rewritten line by line: blank and whitespace-only lines are
              // dropped, and every kept line ends in CR LF.
              var encFileName = f + ".enc";
              using (var sr = File.OpenText(f))
              using (var fs = new FileStream(encFileName, FileMode.OpenOrCreate))
              {
                string line;
                do
                {
                  line = sr.ReadLine();
                  // At end of file ReadLine returns null, which also lands here; continue jumps to
                  // the loop test, which then ends the loop.
                  if (string.IsNullOrWhiteSpace(line))
                    continue;
                  byte[] bytes = Encoding.UTF8.GetBytes(line);
                  byte cr = 13;
                  byte lf = 10;
                  if (reverse)
                  {
                    // Bitwise NOT is its own inverse, so applying it again restores the text; for
                    // example 'A' (65) becomes 190, CR 13 becomes 242 and LF 10 becomes 245.
                    for (int i = 0; i < bytes.Length; i++)
                      bytes[i] = (byte)~bytes[i];
                    cr = (byte)~cr;
                    lf = (byte)~lf;
                  }
                  fs.Write(bytes, 0, bytes.Length);
                  fs.WriteByte(cr);
                  fs.WriteByte(lf);
                } while (line != null);
              }
              archive.CreateEntryFromFile(encFileName, Path.GetFileName(encFileName), CompressionLevel.Optimal);
              Logger.F("Zipped log={Log} into {Zip}", encFileName, path);
              somethingHappend = true;
            }
          }
        }
        // The path is returned only if at least one entry was written; otherwise the method falls
        // through to log an error and return null.
        if (somethingHappend && File.Exists(path))
        {
          Logger.F("Returning {Zip}", path);
          return path;
        }
      }
      catch (Exception ex)
      {
        lastErr = ex;
        Logger.E("ReportBug(): Generic", ex);
      }
      finally
      {
        Logger.BugReportStop();
        Logger.F("Restarted logging");
      }
      Logger.E("No zip log generated", lastErr);
      return null;
    }
    /// <summary>
    /// Deletes the .enc copies left in the log folder; errors are logged, not thrown.
    /// </summary>
    public void Dispose()
    {
      try
      {
        if (string.IsNullOrWhiteSpace(Logger.Folder))
        {
          Logger.E("Logger not inited");
          return;
        }
        if (!Directory.Exists(Logger.Folder))
        {
          Logger.E("Logger folder not exists");
          return;
        }
        foreach (var f in Directory.GetFiles(Logger.Folder, "*.enc"))
          File.Delete(f);
      }
      catch (Exception ex)
      {
        Logger.E("Failed disposing", ex);
      }
    }
  }
}
