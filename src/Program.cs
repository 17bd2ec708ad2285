using System;
using System.Threading;
using Configuration;
using SoapModule;

namespace CompactListener
{
    public static class Program
    {
        /// <summary>
        /// Serves the pages under a web root: Backend &lt;port&gt; &lt;web root&gt;.
        /// </summary>
        public static void Main(string[] args)
        {
            WebServerConfiguration.WebRoot = args[1];
            RequestListener listener = new RequestListener(Int32.Parse(args[0]), new SoapProcessor());
            listener.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
