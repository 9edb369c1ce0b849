using System;
using System.Collections.Generic;

namespace NuiBlue.Bluetooth
{
    /// <summary>
    /// Carries the arguments for one worker-thread operation. Each operation reads only the fields
    /// it needs, and the others stay null.
    /// </summary>
    public class TransferThreadParams
    {
        private BluetoothController.Type _type;
        private SessionHolder _session;
        private List<string> _folders;
        private string _folder;
        private string _file;
        private String[] _files;



        public BluetoothController.Type type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// Lets a worker reuse an open connection. The controller never sets it, so every call
        /// opens a new one.
        /// </summary>
        public SessionHolder session { get { return _session; } set { _session = value; } }
        public List<string> navigatedFolders { get { return _folders; } set { _folders = value; } }
        public String folder { get { return _folder; } set { _folder = value; } }
        public String file { get { return _file; } set { _file = value; } }
        public String[] files { get { return _files; } set { _files = value; } }
    }
}
