/*
 * Bundles the arguments of one controller operation into the single object that Thread.Start and
 * the internal workers accept. Each operation fills only the fields it reads, such as folder and
 * files for uploads or navigatedFolders for navigation. If session is set to a live connection,
 * resetFolder, getFolders and folderUp reuse it and then close it.
 */
using System;
using System.Collections.Generic;

namespace NuiBlue.Bluetooth
{
    public class TransferThreadParams
    {
        private BluetoothController.Type _type;
        private SessionHolder _session;
        private List<string> _navigatedFolders;
        private string _folder;
        private string _file;
        private String[] _files;



        public BluetoothController.Type type { get { return _type; } set { _type = value; } }
        public SessionHolder session { get { return _session; } set { _session = value; } }
        public List<string> navigatedFolders { get { return _navigatedFolders; } set { _navigatedFolders = value; } }
        public String folder { get { return _folder; } set { _folder = value; } }
        public String file { get { return _file; } set { _file = value; } }
        public String[] files { get { return _files; } set { _files = value; } }
    }
}
