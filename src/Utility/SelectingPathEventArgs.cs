/*
 * Carries a candidate path to handlers, which can set the inherited Cancel flag to reject it.
 */
using System.ComponentModel;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    public class SelectingPathEventArgs : CancelEventArgs
    {
        public SelectingPathEventArgs(string path) 
        {
            Path = path;
        }
        public string Path { get; }
    }
}
