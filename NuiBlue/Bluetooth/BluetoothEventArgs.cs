/*
 * Carries the data for navigated and dataDownloaded events. For downloads it holds the device
 * address, the local path and the remote file name. For listings it holds the folder and file
 * names, which the setters copy into linked lists. Name starts empty and can be set by any
 * handler.
 */
using System;
using System.Collections.Generic;

namespace NuiBlue.Bluetooth
{
    public class BluetoothEventArgs : EventArgs
    {       
        public LinkedList<string> folders;

        public LinkedList<string> files;
      
        private string filePath;    
       
        private string userId;
       
        private string userName;

        private string fileName;


        public BluetoothEventArgs(string userId, string filePath, string fileName)
        {            
            this.userId = userId;
            this.filePath = filePath;
            this.fileName = fileName;
            userName = "";
        }

        /// <summary>
        /// Copies the array into a new list, so later changes to the array do not show here. A null
        /// array makes the LinkedList constructor throw.
        /// </summary>
        public void setFolders(string [] folders)
        {
            this.folders = new LinkedList<string>(folders);
        }
        public void setFiles(string[] files)
        {
            this.files = new LinkedList<string>(files);
        }

        public string FilePath
        {
            get
            {
                return filePath;
            }
        }

        public string UserId
        {
            get
            {
                return userId;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        public string Name
        {
            get
            {
                return this.userName;
            }

            set
            {
                this.userName = value;
            }
        }
    }
}
