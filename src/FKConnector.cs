using System;
using System.IO;
using Exx;

namespace ZalleTor
{
    /// <summary>The connection to Exx in the folder Ekspkonf.Sciezka (empty: the current folder).</summary>
    public class FKConnector
    {
        private readonly ZalleTorApp app;

        public ExxBaza Exx { get; private set; }

        public FKConnector(ZalleTorApp aApp) => app = aApp;

        public bool Connect()
        {
            string folder = string.IsNullOrWhiteSpace(app.Ekspkonf.Sciezka) ? Directory.GetCurrentDirectory() : app.Ekspkonf.Sciezka;
            try
            {
                Exx = new ExxBaza(folder);
                return true;
            }
            catch (Exception ex)
            {
                app.L.Error($"Nie udało się połączyć z Exx: {ex.Message}");
                return false;
            }
        }

        public void OnAfterConnect() => app.L.Info($"Połączono z Exx ({Exx.Plik})");

        /// <summary>Reads each register of Exx and logs how many records it holds.</summary>
        public void OnTest()
        {
            foreach (string rejestr in ExxBaza.Rejestry)
                app.L.Info($"Exx {rejestr}: {Exx.Ilosc(rejestr)}");
        }

        public void Disconnect() => Exx = null;
    }
}
