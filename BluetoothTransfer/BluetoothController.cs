using System;
using System.Collections.Generic;
using System.Linq;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using Brecham.Obex;
using System.IO;
using Brecham.Obex.Objects;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using System.Drawing.Imaging;

namespace BluetoothTransfer
{
    /// <summary>
    /// These are the event data for a downloaded file. Only Name can be changed after construction.
    /// </summary>
    public class BluetoothEventArgs : EventArgs
    {
        string filePath;
        string userId;
        string userName;
        string fileName;

        public BluetoothEventArgs(string userId, string filePath, string fileName)
        {
            this.userId = userId;
            this.filePath = filePath;
            this.fileName = fileName;
            // Name starts empty and is only filled if a handler sets it.
            userName = "";

        }

        public string FilePath { get { return filePath; } }

        public string UserId { get { return userId; } }

        public string FileName { get { return fileName; } }

        public string Name { get { return userName; } set { userName = value; } }


    }

    /// <summary>
    /// A class that exposes various bluetooth
    /// actions such as send and upload
    /// to make use of bluetooth easy
    /// </summary>
    public class BluetoothController
    {
        /// <summary>
        /// An Event delegate that is called whenever
        /// an image is downloaded
        /// </summary>
        public event ImageDownloadedHandler imageDownloaded;
        /// <summary>
        /// A delegate for imageDownloaded event
        /// </summary>
        /// <param name="sender">The object that called the event</param>
        /// <param name="e">A properties of the event which stores parameters </param>
        public delegate void ImageDownloadedHandler(object sender, BluetoothEventArgs e);

        /// <summary>
        /// An event that is called when
        /// an image is successfully uploaded
        /// </summary>
        public event ImageUploadedHandler imageUploaded;
        /// <summary>
        /// A delegate for imageUploaded event
        /// </summary>
        /// <param name="sender">The object that generated the event</param>
        /// <param name="device">The Address of the device that recieved the image</param>
        public delegate void ImageUploadedHandler(object sender, string device);

        /// <summary>
        /// An event that is called whenever
        /// there is update on the status
        /// of the bluetooth e.g "Sending...Completed"
        /// </summary>
        public event StatusEventHandler StatusUpdate;
        /// <summary>
        /// A delegate for statusUpdate event
        /// a string parameter that holds the status update message
        /// </summary>
        /// <param name="sender">The object that generated the event</param>
        /// <param name="status">Message of the current status</param>
        public delegate void StatusEventHandler(object sender, string status);

        public enum Type { image, video, text }

        Environment.SpecialFolder specialFolder = Environment.SpecialFolder.MyPictures;

        int maxImages = 0;

        /// <summary>
        /// Holds a list of picture folders
        /// </summary>
        List<string> Picturefolders = new List<string>();

        /// <summary>
        /// An object that holds the address of the paired device to transfer file to
        /// </summary>
        BluetoothAddress address;

        /// <summary>
        /// Holds the storage path for the selected images
        /// or the path to store the images when images
        /// are fetched
        /// </summary>
        string storagePath;

        string _pin;

        /// <summary>
        /// holds a list of files to be transfered whenever sendPicture is called
        /// </summary>
        List<string> sendFile = new List<string>();

        /// <summary>
        /// An instance of the bluetooth controller
        /// </summary>
        public BluetoothController(string _address, string name, string pin)
        {
            
            // Images are stored under MyPictures\bluetoothimages\<name>, one subfolder per name
            // given to the constructor.
            storagePath = Environment.GetFolderPath(specialFolder);
            storagePath = Path.Combine(storagePath, "bluetoothimages", name);

            // Parse throws on an address string it cannot read, so construction fails before any
            // folders are created or loaded.
            address = BluetoothAddress.Parse(_address);

            //check if directory exists else create one
            if (!Directory.Exists(storagePath))
            {
                Directory.CreateDirectory(storagePath);
            }

                Picturefolders = new List<string>();
            try
            {
                // A relative path resolves against the process's current directory. A missing or
                // malformed file is swallowed, the folder list stays empty, and quickDownload then
                // stops at its first check.
                XDocument xDoc = XDocument.Load("./folders.xml");

                IEnumerable<string> folders = from folder in xDoc.Descendants("folder")
                                              select folder.Value;

                foreach (string _folder in folders)
                {
                    Picturefolders.Add(_folder);

                }
            }
            catch (Exception)
            {
                
            }


            _pin = pin;
        }

        /// <summary>
        /// set the maximum number of images to be transfered
        /// 0 = unlimited.. this the default
        /// </summary>
        /// <param name="max"></param>
        public void setMaxImages(int max)
        {
            // The limit applies to quickDownload, which stops after this many files. 0 means no
            // limit.
            this.maxImages = max;
        }

        /// <summary>
        /// Transfer the files at the supplied paths
        /// </summary>
        /// <param name="async">True to make the process happen in a background thread</param>
        /// <param name="files">The full paths of the files</param>
        public void sendPicture(bool async, params string[] files)
        {
            // The file list is replaced before the thread starts, so the background send reads the
            // list as set here.
            filesToSend(files);

            if (async)
            {
                Thread sendThread = new Thread(new ThreadStart(sendPicture));
                // As a background thread, it does not keep the process alive when the application
                // exits. A transfer still running at that point is cut off.
                sendThread.IsBackground = true;
                sendThread.Start();

            }
            else
            {
                sendPicture();
            }
        }

        /// <summary>
        /// Initializes a send operation
        /// </summary>
        /// <param name="async">True to make the process happen in a background thread</param>
        public void downloadPicture(bool async)
        {
            if (async)
            {
                Thread sendThread = new Thread(new ThreadStart(sendPicture));
                sendThread.IsBackground = true;
                sendThread.Start();

            }
            else
            {
                sendPicture();
            }
        }

        /// <summary>
        /// Uses the recieved file names to initiate transfer
        /// for a pocket pc device
        /// </summary>
        internal void sendPicture()
        {
            // With an empty list, no connection is attempted and only a status message is raised.
            if (sendFile.Count > 0)
            {

                bool cont = false;

                string path = null;
                BluetoothEndPoint remoteEndpoint;

                BluetoothClient cli = new BluetoothClient();
                ObexClientSession client;

                BluetoothWin32Authentication auth = new BluetoothWin32Authentication(address, _pin);

                remoteEndpoint = new BluetoothEndPoint(address, BluetoothService.ObexFileTransfer);

                // The PIN is set before Connect so pairing can use it during the connection
                // attempt.
                cli.SetPin(_pin);

                try
                {
                    // On failure, only a status message is raised and the method returns. Neither
                    // the imageUploaded nor the imageDownloaded event fires.
                    cli.Connect(remoteEndpoint);


                }
                catch
                {
                    StatusUpdate(this, "connection error");
                    cli.Close();
                    return;
                }
                //bluetoooth connection established

                client = new ObexClientSession(cli.GetStream(), 65535);
                // The folder-browsing target is what allows GetFolderListing and SetPath on this
                // session.
                client.Connect(ObexConstant.Target.FolderBrowsing);

                //determine location of image folder
                do
                {
                    cont = false;
                    ObexFolderListing fal = client.GetFolderListing();
                    IList<ObexFolderItem> folderItems = fal.Folders;

                    foreach (ObexFolderItem folderItem in folderItems)
                    {
                        // Folder names are upper-cased before lookup, so the entries in
                        // folders.xml must be written in upper case to match anything.
                        if (Picturefolders.Contains(folderItem.Name.ToUpper()))
                        {
                            path = folderItem.Name;
                            StatusUpdate(this, path);

                            cont = true;
                        }
                    }

                    if (cont)
                    {
                        if (path != null)
                        {
                            client.SetPath(path);
                            path = null;
                        }
                    }
                } while (cont);

                //start transfering
                int n;

                try
                {
                     n=1;
                     foreach (string fileName in sendFile)
                        {
                           // The count is 1-based, e.g. "Sending...1 of 3" for the first of three
                           // files.
                           StatusUpdate(this,"Sending..."+n+" of "+sendFile.Count);

                           client.PutFile(fileName);
                           n++;
                        } 
                     

                     StatusUpdate(this, "done");

                     // This is raised only when every file was put without an exception. Any
                     // failure skips it and reports a status message instead.
                     imageUploaded?.Invoke(this, address.ToString());    
                }
                catch(IOException ioe)
                {
                    StatusUpdate(this, "Connection Error Occured");
                }
                catch (Exception e)
                {
                    StatusUpdate(this, "Error Occured");
                }
                // The session and the socket are closed on both the success and the error paths,
                // because both exception handlers fall through to here.
                if (client != null)
                {
                    client.Disconnect();
                    client.Dispose();
                }
                cli.Close();
            }
            else
            {

                StatusUpdate(this, "No Images Selected");
            }
        }



        /// <summary>
        /// Downloads from a pocket pc or other device
        /// for a pocket pc devices
        /// </summary>
        public void quickDownload()
        {
            bool cont = false;

            string path = null;

            // Nothing is attempted without configured folder names, because the descent would
            // never find the picture folder.
            if (Picturefolders.Count == 0)
            {
                StatusUpdate(this, "No folders found (make sure folders.xml is in application folder)");
                return;
            }

            StatusUpdate(this, "folders found: " + Picturefolders.Count);

            BluetoothEndPoint remoteEndpoint;

            BluetoothClient cli = new BluetoothClient();
            ObexClientSession client;

            BluetoothWin32Authentication auth = new BluetoothWin32Authentication(address, _pin);
            
            remoteEndpoint = new BluetoothEndPoint(address, BluetoothService.ObexFileTransfer);
            
            cli.SetPin(_pin);

            try
            {
                cli.Connect(remoteEndpoint);
                

            }
            catch(Exception e)
            {
                StatusUpdate(this, "connection error: make sure device is ready to receive request");
                cli.Close();
                return;
            }
            //bluetoooth connection established

            client = new ObexClientSession(cli.GetStream(), 65535);
            client.Connect(ObexConstant.Target.FolderBrowsing);

            List<ObexFileItem> fileObj = new List<ObexFileItem>();
            //determine location of image folder
            do
            {
                cont = false;
                ObexFolderListing fal = client.GetFolderListing();
                IList<ObexFolderItem> folderItems = fal.Folders;

                foreach (ObexFolderItem folderItem in folderItems)
                {
                    if (Picturefolders.Contains(folderItem.Name.ToUpper()))
                    {
                        path = folderItem.Name;
                        StatusUpdate(this, path);

                        cont = true;
                    }
                }

                // Files are collected only at the deepest level reached, where no subfolder
                // matched. Files in the folders passed through on the way down are skipped.
                if (cont==false)
                {
                    foreach (var file in fal.Files)
                    {
                        fileObj.Add(file);
                    }
                }

                else if (path != null)
                {
                    client.SetPath(path); 
                    path = null;
                }

            } while (cont);

            if (fileObj.Count > 0)
            {
                // The list is sorted by ObexFileItem's own ordering and then reversed, so the
                // transfer walks it in descending order and maxImages keeps the first items of
                // that order.
                fileObj.Sort();
                fileObj.Reverse();
            }

            //start transfering
            int fileCounter = 0;
            foreach (var file in fileObj)
            {
                string dpath;
                FileStream fs;
                // Only the final path segment is used locally, so device folder structure is
                // flattened into the storage folder.
                string localName = Path.GetFileName(file.Name);
                try
                {
                    dpath = Path.Combine(storagePath, localName);
                    // CreateNew throws an IOException if the file already exists, which sends
                    // control to the renaming branch below.
                    fs = new FileStream(dpath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException ex)
                {
                    Random r = new Random();
                    // The retry prefixes a random number from 1 to 2344, e.g. "417photo.jpg". A
                    // retry that hits an existing name skips the file.
                    dpath = Path.Combine(storagePath, r.Next(1, 2345).ToString()+localName);
                    try
                    {
                        fs = new FileStream(dpath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    }
                    catch (IOException)
                    {
                        StatusUpdate(this, "Error Occured");
                        continue;
                    }
                    
                }

                StatusUpdate(this, "Transfering");
                try
                {
                    // If the get fails, the stream is still closed and the file is skipped
                    // without imageDownloaded.
                    client.GetTo(fs, file.Name, null);
                    StatusUpdate(this, "Transfered");
                }
                catch(Exception e)
                {
                    StatusUpdate(this, "Connection Error Occured");
                    continue;
                }
                finally
                {
                    fs.Close();
                }

                // UserId carries the device address. FilePath is the local copy, and FileName is
                // the name reported by the device.
                BluetoothEventArgs args = new BluetoothEventArgs(address.ToString(), dpath, file.Name);
                imageDownloaded?.Invoke(this, args);

                fileCounter++;
                // The counter is checked after it is incremented, so it is at least 1 here. A
                // maxImages of 0, the default, or a negative value never matches and every file is
                // fetched. For example, with maxImages = 3, the loop stops after the third file.
                if (fileCounter == maxImages){break;}
            }

            if (client != null)
            {
                client.Disconnect();
                client.Dispose();
            }
            cli.Close();
        }


        /// <summary>
        /// Removes a bluetooth device from the coputers paired list
        /// </summary>
        public void removeDevice()
        {
            BluetoothSecurity.RemoveDevice(address);
        }

        /// <summary>
        /// Retruns the full path of the storage
        /// location, all files will be saved here
        /// on a desktop computer
        /// </summary>
        public string StoragePath { get { return storagePath; } }

        /// <summary>
        /// Set the files to be transfered
        /// when the send operation is called
        /// </summary>
        /// <param name="files">The files to be transfered.. an array of strings</param>
        public void filesToSend(params string[] files)
        {
            // Each call replaces the previous selection instead of adding to it. An empty call
            // leaves nothing to send, which produces "No Images Selected".
            sendFile.Clear();

            //add the files to the list;

            foreach(string s in files)
            {
                sendFile.Add(s);
            }
        }



    }
}
