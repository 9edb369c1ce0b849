/*
 * Browses the folders of a remote Bluetooth device over an OBEX folder-browsing connection, sends
 * local files to it and downloads image files from it into a dated local folder. Each public
 * operation packs its arguments into a TransferThreadParams and then runs the matching internal
 * worker, either directly or on a background thread. Most workers open their own SessionHolder
 * connection from the stored address and pin; a few reuse a live one passed in the parameters.
 * Each worker that connects closes the connection before it returns. Results come back only
 * through events: navigated carries folder and file names, dataDownloaded fires for each saved
 * file, dataUploaded fires once per batch, and StatusUpdate carries progress and error text.
 * setAddress must be called before uploads and downloads; otherwise they only report that no
 * address is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Brecham.Obex;
using Brecham.Obex.Objects;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace NuiBlue.Bluetooth
{
    public class BluetoothController
    {
        public delegate void FolderHandler(object sender, BluetoothEventArgs e);

        public delegate void DataDownloadedHandler(object sender, BluetoothEventArgs e);

        /// <summary>
        /// The upload notification carries only the device address text, with no per-file details.
        /// </summary>
        public delegate void DataUploadedHandler(object sender, string device);

        public delegate void StatusEventHandler(object sender, string status);

        /// <summary>
        /// Only image is acted on. findFolder has configured folder names only for image, and
        /// downloadData keeps files only for image, so a video or text download saves nothing.
        /// </summary>
        public enum Type
        {
            image,
            video,
            text
        }

        /// <summary>
        /// These handler fields back the events below. Workers invoke them directly from whichever
        /// thread runs the work, so subscribers may be called on a background thread.
        /// </summary>
        private FolderHandler _navigatedHandler;

        private DataDownloadedHandler _dataDownloadedHandler;

        private DataUploadedHandler _dataUploadedHandler;

        private StatusEventHandler _statusHandler;
     
   
        /// <summary>
        /// This is the root of the local download location; downloadData combines it with
        /// bluetoothData and the current date.
        /// </summary>
        private Environment.SpecialFolder specialFolder = Environment.SpecialFolder.Personal;
    

        /// <summary>
        /// Subscriptions are changed under a lock on this instance, so concurrent add and remove
        /// calls do not lose handlers.
        /// </summary>
        public event FolderHandler navigated
        {
            add { lock (this) { _navigatedHandler += value; } }
            remove { lock (this) { _navigatedHandler -= value; } }
        }

        public event DataDownloadedHandler dataDownloaded
        {
            add { lock (this) { _dataDownloadedHandler += value; } }
            remove { lock (this) { _dataDownloadedHandler -= value; } }
        }

        public event DataUploadedHandler dataUploaded
        {
            add { lock (this) { _dataUploadedHandler += value; } }
            remove { lock (this) { _dataUploadedHandler -= value; } }
        }

        public event StatusEventHandler StatusUpdate
        {
           
            add { lock (this) { _statusHandler += value; } }
            remove { lock (this) { _statusHandler -= value; } }
        }

        /// <summary>
        /// This caps the number of files saved per download. The counter is first compared after
        /// the first save, when it is already 1, so the default of 0, or any negative value, never
        /// matches and applies no cap.
        /// </summary>
        private int maxFiles = 0;

        /// <summary>
        /// These are the folder names from folders.xml that findFolder steps into when it looks for
        /// images. They are compared against upper-cased device names, so they must be upper-case
        /// to match.
        /// </summary>
        private List<string> imageFolders;

        private List<string> sendFile;

        private BluetoothAddress address;

        private string pin;

      
        /// <summary>
        /// This stack holds the folder names from the device root down to the current browsing
        /// position. selectFolder, folderUp and resetFolder change it on the caller's thread before
        /// their workers run.
        /// </summary>
        private List<string> _navigatedFolders;
        public List<string> navigatedFolders { get { return _navigatedFolders; } private set { _navigatedFolders = value; } }
      
        private string _storagePath;
        

        /// <summary>
        /// downloadData sets this before the worker starts. The worker saves into it, and
        /// isInStorageFolder treats it as the only allowed parent folder.
        /// </summary>
        private string storagePath
        {
            get { return _storagePath; }
            set { _storagePath = value; }
        }

        /// <summary>
        /// Reads folders.xml from the current working directory and collects the text of every
        /// imagefolder element at any depth. A missing or malformed file is only printed to the
        /// console and leaves the list empty, so findFolder later reports that no folders were
        /// found.
        /// </summary>
        public BluetoothController()
        {
            _navigatedFolders = new List<string>();
            imageFolders = new List<string>();
            sendFile = new List<string>();
           
            try
            {
                XDocument doc = XDocument.Load("./folders.xml");
                IEnumerable<string> list = from folder in doc.Descendants("imagefolder") select folder.Value;
                foreach (var item in list)
                {
                    imageFolders.Add(item);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void setAddress(string address)
        {
            // The text is parsed immediately, so a malformed address throws here and the previous
            // address stays in place.
            this.address = BluetoothAddress.Parse(address);
        }

        public void setPin(string pin)
        {
            this.pin = pin;
        }

        public void setMaxFiles(int max)
        {
            maxFiles = max;
        }


        /// <summary>
        /// Sends the given local file paths to the device. When async is true, the work runs on a
        /// background thread, which does not keep the process alive, and the call returns at once.
        /// Otherwise the call blocks until the whole batch is done.
        /// </summary>
        public void uploadData(bool async, Type type, string folder, params string[] files)
        {
            if (address != null)
            {

                TransferThreadParams parameters = new TransferThreadParams() { type = type,
                    folder = folder,
                    files = files };
                if (async)
                {
                    new Thread(uploadData) { IsBackground = true }.Start(parameters);
                }
                else
                {
                    uploadData(parameters);
                }
            }
            else
            {
                _statusHandler(this, "address not set");
            }
        }

        public void downloadData(bool async, Type type, string folder, string file)
        {
            if (address != null)
            {

                // The storage folder is created on the caller's thread before the transfer starts,
                // so the worker only writes into an existing folder.
                _storagePath = Environment.GetFolderPath(specialFolder);
                // The last segment is DateTime.Today in the current culture's short date format,
                // so each day's downloads go to a separate folder under bluetoothData.
                _storagePath = Path.Combine(_storagePath, "bluetoothData", DateTime.Today.ToShortDateString());
                if (!Directory.Exists(_storagePath))
                {
                    Directory.CreateDirectory(_storagePath);
                }
                TransferThreadParams parameters = new TransferThreadParams()
                {
                    type = type,
                    folder = folder,                  
                    file = file
                };
                if (async)
                {
                    new Thread(downloadData) { IsBackground = true }.Start(parameters);
                }
                else
                {
                    downloadData(parameters);
                }
            }
            else
            {
                _statusHandler(this, "address not set");
            }
        }


        /// <summary>
        /// Returns to the device root. The local path stack is emptied now, and the worker calls
        /// SetPathReset and then lists the root.
        /// </summary>
        public void resetFolder(bool async)
        {
            _navigatedFolders.Clear();
            
            // The worker reads only the session from this object. Because it is null here, the
            // worker opens a new connection.
            TransferThreadParams parameters = new TransferThreadParams()
            {              
                navigatedFolders =new List<string>()
                
            };

            if (async)
            {

                new Thread(resetFolder) { IsBackground = true }.Start(parameters);


            }
            else
            {
                resetFolder(parameters);
            }
        }

        /// <summary>
        /// Lists the folder a new session starts in. The null parameter makes the worker connect
        /// afresh, and the local path stack is not consulted.
        /// </summary>
        public void getFolders(bool async)
        {
            if (async)
            {
                new Thread(getFolders) { IsBackground = true }.Start(null);
            }
            else
            {
                getFolders(null);
            }
        }

        /// <summary>
        /// The copy is taken before the new folder is pushed. The worker sets each copied name and
        /// then the new folder, because every call runs on a fresh session. Copying also keeps the
        /// worker's loop independent of later changes to _navigatedFolders. For example, with stack
        /// [DCIM] and folder Camera, the worker sets DCIM and then Camera, and the stack becomes
        /// [DCIM, Camera].
        /// </summary>
        public void selectFolder(bool async, string folder)
        {
            TransferThreadParams parameters = new TransferThreadParams()
            {
               
                navigatedFolders = new List<string>(_navigatedFolders),
                folder = folder
               
            };
            _navigatedFolders.Add(folder);

            if (async)
            {

                new Thread(selectFolder) { IsBackground = true }.Start(parameters);
                 
               
            }
            else
            {
                selectFolder(parameters);
            }
        }

        /// <summary>
        /// Pops the last folder if there is one, so calling this at the root stays at the root. The
        /// worker then replays the shortened stack from a fresh session and lists the result; for
        /// example, [DCIM, Camera] becomes [DCIM].
        /// </summary>
        public void folderUp(bool async)
        {
            if (_navigatedFolders.Count > 0)
                _navigatedFolders.RemoveAt(_navigatedFolders.Count - 1);
            
            TransferThreadParams parameters = new TransferThreadParams()
            {
               
                navigatedFolders = new List<string>(_navigatedFolders)

            };

            if (async)
            {
                new Thread(folderUp) { IsBackground = true }.Start(parameters);
                   
            }
            else
            {
                folderUp(parameters);
            }
        }

        /// <summary>
        /// Sends the whole batch over one session. When no folder is named, findFolder first walks
        /// the session into the deepest matching image folder, so each PutFile lands there. Files
        /// go one by one in array order with a status for each, for example Sending...2 of 3.
        /// dataUploaded fires once with the device address after every file succeeds; any exception
        /// stops the batch, reports an error and skips that event.
        /// </summary>
        internal void uploadData(Object tParams)
        {
            TransferThreadParams parameters = (TransferThreadParams)tParams;
            SessionHolder clientConnection = new SessionHolder(this.address, pin);

            if (clientConnection.session == null)
            {
                _statusHandler(this, "Error connecting");
                return;
            }
            ObexClientSession session = clientConnection.session;
            // An empty array only reports that nothing was selected, but the connection is still
            // opened and then closed below.
            if (parameters.files.Length > 0)
            {
                try
                {
                    if (parameters.folder == null)
                    {
                        findFolder(session, parameters.type);
                    }

                    int current = 1;
                    foreach (var file in parameters.files)
                    {
                        _statusHandler(this, "Sending..." + current + " of " + parameters.files.Length);
                        session.PutFile(file);
                        current++;
                    }
                    _statusHandler(this, "done");
                    _dataUploadedHandler(this, address.ToString());

                }
                catch (IOException ex)
                {
                    // An IOException is reported as a lost link, and every other exception gets
                    // the generic message.
                    _statusHandler(this, "Connection Error Occured");
                }
                catch (Exception ex)
                {
                    _statusHandler(this, "Error Occured");
                }

            }
            else
            {
                _statusHandler(this, "No Images Selected");
            }

            // Always true here. The early return on a failed connect never reaches this point, and
            // SessionHolder closes the client on that path.
            if (clientConnection != null)
                clientConnection.closeConnection();

        }

        /// <summary>
        /// Finds the image folder, picks matching entries from its listing, then downloads them one
        /// at a time into _storagePath and raises dataDownloaded for each file saved. Files are
        /// found only through findFolder, so the folder parameter must be null for a listing to
        /// exist.
        /// </summary>
        internal void downloadData(Object tParams)
        {
            TransferThreadParams parameters = (TransferThreadParams)tParams;

            SessionHolder clientConnection = new SessionHolder(address, pin);

            if (clientConnection.session == null)
            {
                _statusHandler(this, "Error connecting");
                return;
            }
            ObexClientSession session = clientConnection.session;
            ObexFolderListing files = null;
            List<ObexFileItem> fileItems = new List<ObexFileItem>();

            if (parameters.folder == null)
            {
                try
                {
                    files = findFolder(session, parameters.type);
                }
                catch (Exception)
                {
                    _statusHandler(this, "Connection Error Occured");
                }
            }


            if (files != null)
            {

                // Each listed file is selected in one of three ways. If files is set, an entry is
                // kept when its name matches one of them. Otherwise, if file is set, only that
                // name is kept and scanning stops after it. Otherwise every entry is kept. In all
                // cases only the image type with a .jpg, .bmp or .png extension, compared without
                // regard to case, is kept; for example, IMG1.JPG passes and clip.mp4 does not.
                foreach (ObexFileItem file in files.Files)
                {
                    
                    if (parameters.files != null)
                    {
                        foreach (String fileName in parameters.files)                       
                        {
                            if (fileName.Equals(file.Name))
                            {
                                switch (parameters.type)
                                {

                                    case Type.image:
                                        if (Path.GetExtension(file.Name).Equals(".jpg", StringComparison.CurrentCultureIgnoreCase)
                                           || Path.GetExtension(file.Name).Equals(".bmp", StringComparison.CurrentCultureIgnoreCase)
                                           || Path.GetExtension(file.Name).Equals(".png", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            fileItems.Add(file);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (parameters.file != null)
                        {
                            if (parameters.file.Equals(file.Name))
                            {
                                switch (parameters.type)
                                {

                                    case Type.image:
                                        if (Path.GetExtension(file.Name).Equals(".jpg", StringComparison.CurrentCultureIgnoreCase)
                                           || Path.GetExtension(file.Name).Equals(".bmp", StringComparison.CurrentCultureIgnoreCase)
                                           || Path.GetExtension(file.Name).Equals(".png", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            fileItems.Add(file);
                                        }
                                        break;
                                }
                                // This break leaves the listing loop once the single wanted name
                                // is found. The continue below skips non-matching entries so they
                                // never reach the keep-all branch.
                                break;
                            }
                            continue;
                        }
                        switch (parameters.type)
                        {

                            case Type.image:
                                if (Path.GetExtension(file.Name).Equals(".jpg", StringComparison.CurrentCultureIgnoreCase)
                                   || Path.GetExtension(file.Name).Equals(".bmp", StringComparison.CurrentCultureIgnoreCase)
                                   || Path.GetExtension(file.Name).Equals(".png", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    fileItems.Add(file);
                                }
                                break;
                        }
                    }
                }

                if (fileItems.Count > 0)
                {
                    // Reversing puts the last listed file first, so with a cap the entries listed
                    // last are the ones saved. For example, a listing of a, b, c with maxFiles 2
                    // saves c and then b.
                    fileItems.Reverse();
                }

                int current = 0;
                foreach (ObexFileItem f in fileItems)
                {
                    FileStream stream;
                    String filename;
                    // Only the last path segment of the remote name is used locally, and the
                    // combined path must still sit directly inside the storage folder. A name such
                    // as .. is therefore skipped instead of being written elsewhere.
                    String localName = Path.GetFileName(f.Name);
                    if (!isInStorageFolder(Path.Combine(_storagePath, localName)))
                    {
                        continue;
                    }
                    try
                    {
                        filename = Path.Combine(_storagePath, localName);
                        // CreateNew never overwrites an existing local file; a name collision is
                        // handled in the catch.
                        stream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    }
                    catch (IOException ex)
                    {
                        // CreateNew fails when the name already exists. Prefixing a random 1 to
                        // 2344 can still collide, and then the file is skipped.
                        Random rand = new Random();
                        filename = Path.Combine(_storagePath, rand.Next(1, 2345) + localName);
                        if (!isInStorageFolder(filename))
                        {
                            continue;
                        }
                        try
                        {
                            stream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        }
                        catch (IOException)
                        {
                            _statusHandler(this, "Error Occured");
                            continue;
                        }
                    }

                    _statusHandler(this, "Transfering");
                    try
                    {
                        // GetTo writes the remote object into the open stream. The finally closes
                        // the stream on both success and failure. A failed transfer moves on to
                        // the next file without raising the event or counting it.
                        session.GetTo(stream, f.Name, null);
                        _statusHandler(this, "Transfered");
                    }
                    catch (Exception ex)
                    {
                        _statusHandler(this, "Connection Error Occured");
                        continue;
                    }
                    finally
                    {
                        stream.Dispose();
                    }

                    // Raised only when the transfer succeeded.
                    BluetoothEventArgs e = new BluetoothEventArgs(address.ToString(), filename, f.Name);
                    _dataDownloadedHandler(this, e);
                    
                    current++;
                    // Only successful saves are counted here; see maxFiles for why 0 means no cap.
                    if (current == maxFiles)
                        break;
                }
            }

            if (clientConnection != null)
                clientConnection.closeConnection();

        }


        /// <summary>
        /// Reuses the SessionHolder from the parameters when it holds a live session, and otherwise
        /// connects anew. Either way the connection is closed at the end, so a holder passed in
        /// cannot be used again afterwards. SetPathReset returns to the root, and the root's
        /// subfolder and file names go out through navigated.
        /// </summary>
        internal void resetFolder(Object tParams)
        {
            SessionHolder clientConnection = null;
            TransferThreadParams parameters = null;
            if (tParams != null)
            {
                parameters = (TransferThreadParams)tParams;
                clientConnection = parameters.session;
            }
            if (clientConnection == null || clientConnection.session == null)
            {
                clientConnection = new SessionHolder(address, pin);
            }
            if (clientConnection.session == null)
            {
                _statusHandler(this, "Error connecting");
                return;
            }
            ObexClientSession session = clientConnection.session;
            ObexFolderListing folder = null;
            try
            {
                clientConnection.session.SetPathReset();
                folder = session.GetFolderListing();
                var folders = folder.Folders;
                var files = folder.Files;
                // The listing items are flattened into name arrays, in listing order, because
                // BluetoothEventArgs takes plain string arrays.
                string[] folderArray = new string[folders.Count];
                string[] fileArray = new string[files.Count];
                for (int i = 0; i < folders.Count; i++)
                {                    
                    folderArray[i] = folders[i].Name;
                }
                for (int i = 0; i < files.Count; i++)
                {                    
                    fileArray[i] = files[i].Name;
                }
                BluetoothEventArgs args = new BluetoothEventArgs(address.ToString(), null, null);
                args.setFolders(folderArray);
                args.setFiles(fileArray);
                _navigatedHandler(this, args);
            }
            catch (Exception ex)
            {
                _statusHandler(this, "Error occured while resetting folders");
            }           

            if (clientConnection != null)
                clientConnection.closeConnection();

        }

        /// <summary>
        /// Follows the same connect-and-list steps as resetFolder but never changes the path, so it
        /// lists wherever a fresh session starts. tParams may be null, which is what
        /// getFolders(bool) passes.
        /// </summary>
        internal void getFolders(Object tParams)
        {
            SessionHolder clientConnection = null;
            if (tParams != null)
                clientConnection = ((TransferThreadParams)tParams).session;
            if (clientConnection == null || clientConnection.session == null)
            {
                clientConnection = new SessionHolder(address, pin);
            }
            if (clientConnection.session == null)
            {
                _statusHandler(this, "Error connecting");
                return;
            }
            ObexClientSession session = clientConnection.session;
            ObexFolderListing folder = null;
            try
            {              
                folder = session.GetFolderListing();
                var folders = folder.Folders;
                var files = folder.Files;
                string[] folderArray = new string[folders.Count];
                string[] fileArray = new string[files.Count];
                for (int i = 0; i < folders.Count; i++)
                {                  
                    folderArray[i] = folders[i].Name;
                }
                for (int i = 0; i < files.Count; i++)
                {                    
                    fileArray[i] = files[i].Name;
                }
                BluetoothEventArgs args = new BluetoothEventArgs(address.ToString(),null,null);
                args.setFolders(folderArray);
                args.setFiles(fileArray);
                _navigatedHandler(this, args);
            }
            catch (Exception ex)
            {
                _statusHandler(this, "Error occured while getting folders");
            }

            if (clientConnection != null)
                clientConnection.closeConnection();


        }

        /// <summary>
        /// Always opens a fresh connection, ignoring any session in the parameters. It then sets
        /// each saved folder name in order and the chosen folder last. A failing SetPath at any
        /// step, for example for a name that is not present, is reported as a selection error, and
        /// no navigated event is raised.
        /// </summary>
        internal void selectFolder(Object tParams)
        {
            TransferThreadParams parameters = (TransferThreadParams)tParams;
            SessionHolder clientConnection = new SessionHolder(address, pin);
            if (clientConnection.session == null)
            {
                _statusHandler(this, "Error connecting");
                return;
            }
            ObexClientSession session = clientConnection.session;
            ObexFolderListing folder = null;
            try
            {
                foreach (String navigatedFolder in parameters.navigatedFolders)
                {
                    session.SetPath(navigatedFolder);
                }
                session.SetPath(parameters.folder);

                folder = session.GetFolderListing();
                var folders = folder.Folders;
                var files = folder.Files;
                string[] folderArray = new string[folders.Count];
                string[] fileArray = new string[files.Count];
                for (int i = 0; i < folders.Count; i++)
                {
                    folderArray[i] = folders[i].Name;
                }
                for (int i = 0; i < files.Count; i++)
                {
                    fileArray[i] = files[i].Name;
                }
                BluetoothEventArgs args = new BluetoothEventArgs(address.ToString(), null, null);
                args.setFolders(folderArray);
                args.setFiles(fileArray);
                _navigatedHandler(this, args);
            }
            catch (Exception ex)
            {
                _statusHandler(this, "Error occured while selecting folder");
            }

            if (clientConnection != null)
                clientConnection.closeConnection();
        }

        /// <summary>
        /// Rebuilds the position after going up by replaying the saved stack from the start of a
        /// new session; an empty stack lists the starting folder. tParams must be non-null because
        /// its navigatedFolders is read.
        /// </summary>
        internal void folderUp(Object tParams)
        {
            SessionHolder clientConnection = null;
            TransferThreadParams parameters = null;
            if (tParams != null)
            {
                parameters = (TransferThreadParams)tParams;
                clientConnection = parameters.session;
            }
            if (clientConnection == null || clientConnection.session == null)
            {
                clientConnection = new SessionHolder(address, pin);
            }
            if (clientConnection.session == null)
            {
                _statusHandler(this, "Error connecting");
                return;
            }
            ObexClientSession session = clientConnection.session;
            ObexFolderListing folder = null;
            try
            {
                foreach (String navigatedFolder in parameters.navigatedFolders)
                    clientConnection.session.SetPath(navigatedFolder);

                folder = session.GetFolderListing();
                var folders = folder.Folders;
                var files = folder.Files;
                string[] folderArray = new string[folders.Count];
                string[] fileArray = new string[files.Count];
                for (int i = 0; i < folders.Count; i++)
                {
                    folderArray[i] = folders[i].Name;
                }
                for (int i = 0; i < files.Count; i++)
                {
                    fileArray[i] = files[i].Name;
                }
                BluetoothEventArgs args = new BluetoothEventArgs(address.ToString(), null, null);
                args.setFolders(folderArray);
                args.setFiles(fileArray);
                _navigatedHandler(this, args);
            }
            catch (Exception ex)
            {
                _statusHandler(this, "Error occured while moving up a folder");
            }


            if (clientConnection != null)
                clientConnection.closeConnection();

        }     

        /// <summary>
        /// Resolves both paths to absolute form and accepts the file only if it has a non-empty
        /// file name and its immediate parent equals the storage root, ignoring case and trailing
        /// separators. For example, with root C:\Docs\bluetoothData\d, photo.jpg passes. The name
        /// .. resolves to C:\Docs\bluetoothData, whose parent is C:\Docs, so it is rejected.
        /// </summary>
        private bool isInStorageFolder(string filename)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string root = Path.GetFullPath(_storagePath).TrimEnd(separators);
            string fullPath = Path.GetFullPath(filename);
            string parent = Path.GetDirectoryName(fullPath);
            return parent != null
                && !string.IsNullOrEmpty(Path.GetFileName(fullPath))
                && string.Equals(parent.TrimEnd(separators), root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks down from the session's current folder. Each round lists the folder, and if any
        /// subfolder's upper-cased name is in the configured list, SetPath enters it and the loop
        /// repeats. When a round finds no match, that listing is returned with the session left in
        /// that folder. If several subfolders match, the one listed last wins. For example, with
        /// DCIM and CAMERA configured and device folders Dcim then Camera, it enters Dcim, then
        /// Camera, and returns Camera's listing.
        /// </summary>
        private ObexFolderListing findFolder(ObexClientSession session, Type type)
        {
            bool run = false;
            string pathTo = null;
            ObexFolderListing listing = null;
            LinkedList<string> folders;

            switch (type)
            {
                case Type.image:
                    folders = new LinkedList<string>(imageFolders);
                    break;
                default:
                    folders = new LinkedList<string>();
                    break;
            }


            // Non-image types and an empty configuration stop here with a status message and a
            // null listing.
            if (folders.Count == 0)
            {
                _statusHandler(this, "No folders found (make sure folders.xml is in application folder)");
                return null;
            }
            do
            {

                run = false;

                listing = session.GetFolderListing();
                var folderItems = listing.Folders;

                foreach (var folder in folderItems)
                {
                    if (folders.Contains(folder.Name.ToUpper()))
                    {

                        pathTo = folder.Name;
                        run = true;
                    }



                }

                if (pathTo != null)
                {
                    session.SetPath(pathTo);
                    pathTo = null;
                }

            } while (run);

            return listing;
        }

        public void removeDevice()
        {

            // Asks the local Bluetooth stack to remove its pairing record for the stored address.
            BluetoothSecurity.RemoveDevice(address);

        }

    }
}
