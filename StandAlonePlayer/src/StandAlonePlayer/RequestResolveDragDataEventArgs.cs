/*
 * Carries drag data to a resolver, which sets either a file path or a wave stream for the player
 * to load.
 */
using System;
using System.IO;
using System.Windows;

namespace StandAlonePlayer
{
    public class RequestResolveDragDataEventArgs : EventArgs
    {
        public IDataObject DataObject { get; private set; }
        public String ResolvedPath { get; set; }
        public Stream WavStream { get; set; }

        public RequestResolveDragDataEventArgs(IDataObject dataObject)
        {
            DataObject = dataObject;
        }
    }
}
