/*
 * Plug-ins expose a name, an icon and a host link, and can be shown; the host registers them and
 * supplies selected reader names and a Reader object.
 */
using System;
using weltetra.reader.api;

namespace PlugIn
{
    public interface IPlugin
    {
        string Name
        {
            get;
            set;
        }

        System.Drawing.Image Icon
        {
            get;
        }

        IPluginHost Host
        {
            get;
            set;
        }

        void Show();
        void Show(IPluginHost host);
    }

    public interface IPluginHost
    {
        bool Register(IPlugin ipi);
        String[] GetSelectedReaders();
        weltetra.reader.api.Reader GetReaderObject();
    }
}
