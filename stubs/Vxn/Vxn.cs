// Stand-in for the Datawire VXN SDK (Vxn_NS.Vxn): it can't be had here. Registration checks the
// merchant and terminal ids and the service URLs; a transaction hands its payload to the stand-in
// First Data host (Host.cs) and returns the host's reply. Compiled into CytaNor.
using System;

namespace Vxn_NS
{
    class Vxn
    {
        public string Did { get; set; }
        public string Mid { get; set; }
        public string Tid { get; set; }
        public string PrimarySDCURL { get; set; }
        public string SecondarySDCURL { get; set; }
        public object BinaryPayload { get; set; }
        public object BinaryResponse { get; private set; }

        private bool bRegistered;
        private readonly Host host = new Host();

        public int InitVXN()
        {
            bRegistered = false;
            return 0;
        }

        /// <summary>0, or 59 when the MID or TID is empty, 40 when no service URL is usable.</summary>
        public int ProcessRegistration()
        {
            if (string.IsNullOrEmpty((Mid ?? "").Trim()) || string.IsNullOrEmpty((Tid ?? "").Trim()))
                return 59;
            Uri uri;
            if (!Uri.TryCreate(PrimarySDCURL, UriKind.Absolute, out uri) && !Uri.TryCreate(SecondarySDCURL, UriKind.Absolute, out uri))
                return 40;
            if (string.IsNullOrEmpty(Did))
                Did = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            bRegistered = true;
            return 0;
        }

        /// <summary>0 with the host's reply in BinaryResponse; 55 before registration, 41 for a payload the host can't read.</summary>
        public int ProcessTransaction()
        {
            if (!bRegistered)
                return 55;
            byte[] payload = BinaryPayload as byte[];
            if (payload == null || payload.Length == 0)
                return 41;
            try
            {
                BinaryResponse = host.Answer(payload, Mid.Trim(), Tid.Trim());
            }
            catch (Exception)
            {
                return 41;
            }
            return 0;
        }
    }
}
