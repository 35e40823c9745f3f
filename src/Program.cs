/*
 * Keeps a local folder in step with a zip archive on an FTP server. The last sync time is read
 * from lastSynk.ini beside the executable. The remote folder is listed and the last listed entry
 * is chosen, and that entry's modification time is fetched. If that time is newer than the last
 * sync, the archive is downloaded next to the executable, the destination folder is emptied, and
 * the archive is extracted there. The ini is then rewritten with the current time. Any exception
 * is appended to log.txt and ends the run.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.IO.Compression;

namespace UniDownloads
{
    class Program
    {
        static void Main()
        {
            try
            {
                string line = "";
                // On a first run the ini is seeded with 1980-01-01, so any remote timestamp
                // compares as newer and the file is downloaded.
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lastSynk.ini")))
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lastSynk.ini")))
                    {
                        sw.WriteLine(new DateTime(1980, 1, 1));
                    }
                }

                using (StreamReader r = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lastSynk.ini")))
                {
                    line = r.ReadToEnd();
                }


                // Both writing and parsing use the current culture's date format, so the ini text
                // round-trips only while that culture stays the same.
                DateTime lastSynk = DateTime.Parse(line);

                string localFolderPath = AppDomain.CurrentDomain.BaseDirectory;
                // The environment variable, when set, replaces the built-in folder URL.
                string ftpFolderPath = Environment.GetEnvironmentVariable("UNIDOWNLOADS_FTP") ?? "ftp://203.0.113.10/UNIEMENS/";
                string username = "<FTP_USERNAME>";
                string password = "<FTP_PASSWORD>";
                string zipDestinationPath = "C:\\ConTeTs\\rigacmd\\";
                string file = "";

                List<string> files = ListFiles(ftpFolderPath, username, password);
                // Each pass overwrites file, so only the last name in the server's listing
                // survives. An empty listing leaves it as "".
                foreach (string f in files)
                {
                    file = f;
                }

                // Returning here also skips rewriting the ini, so lastSynk keeps its old value.
                if (file.Equals("")) return;

                // Ottieni la data di ultima modifica del file FTP
                DateTime ftpLastModified = GetLastModified(ftpFolderPath + "/" + file, username, password);

                Console.WriteLine("Scaricamento file in corso....");

                // Confronta le date per decidere se scaricare il file
                if (ftpLastModified > lastSynk)
                {
                    // Path.GetFileName drops any directory part of the listed name. The check
                    // below then requires the resolved file to sit directly in the base directory.
                    // For base C:\app\ and entry x.zip, zipFolder is C:\app, which matches the
                    // trimmed base.
                    string zipPath = Path.Combine(localFolderPath, Path.GetFileName(file));
                    string zipFolder = Path.GetDirectoryName(Path.GetFullPath(zipPath));
                    if (!string.Equals(zipFolder, Path.GetFullPath(localFolderPath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Nome file non valido: " + file);
                    }

                    // FileMode.Create in DownloadFile overwrites an archive left from an earlier
                    // run.
                    DownloadFile(ftpFolderPath + "/" + file, username, password, zipPath);

                    // DirectoryInfo only wraps the path, and GetFiles reads the disk when called.
                    // Creating the directory after this line is therefore fine.
                    DirectoryInfo di = new DirectoryInfo(zipDestinationPath);

                    if (!Directory.Exists(zipDestinationPath))
                    {
                        Directory.CreateDirectory(zipDestinationPath);
                    }
                    // Elimina tutti i file nella cartella
                    foreach (FileInfo fileInfo in di.GetFiles())
                    {
                        fileInfo.Delete();
                    }

                    // Elimina tutte le sottocartelle nella cartella
                    foreach (DirectoryInfo subdirectoryInfo in di.GetDirectories())
                    {
                        subdirectoryInfo.Delete(true);  // Elimina anche tutti i file e le cartelle annidate
                    }

                    // ExtractToDirectory throws if an entry's target file already exists, which is
                    // why the folder is emptied first.
                    ZipFile.ExtractToDirectory(zipPath, zipDestinationPath);
                }

                // The local current time is stored, not the remote timestamp. This also happens
                // when no download was needed.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lastSynk.ini")))
                {
                    sw.WriteLine(DateTime.Now);
                }
            }
            catch (Exception e)
            {
                // Opened in append mode, so earlier log entries are kept.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " - " + e.ToString());
                }

                return;
            }

        }

        /// <summary>
        /// Sends an FTP MDTM-style timestamp request and returns the time the response reports for
        /// that path.
        /// </summary>
        static DateTime GetLastModified(string ftpUrl, string username, string password)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
            request.Method = WebRequestMethods.Ftp.GetDateTimestamp;
            request.Credentials = new NetworkCredential(username, password);

            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                return response.LastModified;
            }
        }

        /// <summary>
        /// Streams the remote file straight into localFilePath, creating or truncating it.
        /// </summary>
        static void DownloadFile(string ftpUrl, string username, string password, string localFilePath)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(username, password);

            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                using (Stream ftpStream = response.GetResponseStream())
                {
                    using (FileStream fileStream = new FileStream(localFilePath, FileMode.Create))
                    {
                        ftpStream.CopyTo(fileStream);
                    }
                }
            }
        }

        /// <summary>
        /// ListDirectory asks only for names, so each response line is one entry. Entries are
        /// returned in the server's order.
        /// </summary>
        static List<string> ListFiles(string ftpUrl, string username, string password)
        {
            // Crea una richiesta FTP per elencare i file
            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(ftpUrl);
            ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;
            ftpRequest.Credentials = new NetworkCredential(username, password);

            // Crea una lista per memorizzare i nomi dei file
            List<string> fileList = new List<string>();

            // Ottieni la risposta della lista dei file
            using (FtpWebResponse ftpResponse = (FtpWebResponse)ftpRequest.GetResponse()) {
                // Ottieni il flusso di dati della risposta
                using (Stream responseStream = ftpResponse.GetResponseStream()) {
                    // Crea un lettore di flusso di dati
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        // Legge i nomi dei file dalla risposta e aggiungili alla lista
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            fileList.Add(line);
                        }
                    }
                }
            }

            return fileList;
        }
    }
}
