using System;
using System.Text;

namespace Conflux.Net
{
    /// <summary>The version identity peers compare on admission, and the Listening greeting that
    /// carries it from joiner to host.</summary>
    public static class PartyVersion
    {
        /// <summary>Session-connect data key carrying the joiner's own version.</summary>
        public const string SessionKey = "conflux_version";

        /// <summary>
        /// The version must fit one length byte and stay short; longer identities are refused when
        /// writing and rejected when reading.
        /// </summary>
        public const int MaxBytes = 32;

        /// <summary>Why an admitted peer and this app are incompatible, or null when compatible.
        /// A host that sends no version is described as an old one.</summary>
        public static string Refusal(string hostVersion, string localVersion)
        {
            // Ordinal comparison: versions must match byte for byte, with no case folding or
            // culture rules.
            if (string.Equals(hostVersion, localVersion, StringComparison.Ordinal)) return null;
            // A null or empty host version is reported as an old release rather than as an empty
            // string.
            string v = string.IsNullOrEmpty(hostVersion) ? "0.8.0 or older" : hostVersion;
            return "Host runs " + v + ", you run " + localVersion;
        }

        /// <summary>The client greeting: the Listening message byte, the version's length, then the
        /// version identity from <see cref="SimulationFormat.AdmissionVersion"/> in ASCII.</summary>
        public static byte[] ListeningFrame(string version)
        {
            byte[] v = Encoding.ASCII.GetBytes(SimulationFormat.AdmissionVersion(version));
            if (v.Length > MaxBytes) throw new ArgumentOutOfRangeException("version");
            // Two leading bytes: the message type and the version length.
            int n = 2 + v.Length;
            byte[] g = new byte[n];
            g[0] = RunWire.TagListening;
            g[1] = (byte)v.Length;
            Array.Copy(v, 0, g, 2, v.Length);
            return g;
        }

        /// <summary>A Listening greeting with the client's membership identity appended after the
        /// version string as an optional tail; the leading version bytes are unchanged, so a peer
        /// that reads only the version ignores it.</summary>
        public static byte[] ListeningFrame(string version, in JoinEnvelope.Identity identity)
        {
            byte[] v = Encoding.ASCII.GetBytes(SimulationFormat.AdmissionVersion(version));
            if (v.Length > MaxBytes) throw new ArgumentOutOfRangeException("version");
            int n = 2 + v.Length;
            // The frame is sized for the identity tail up front, so WriteIdentity writes into the
            // spare bytes after the version.
            byte[] g = new byte[n + JoinEnvelope.IdentityBytes(identity.AuthId)];
            g[0] = RunWire.TagListening;
            g[1] = (byte)v.Length;
            Array.Copy(v, 0, g, 2, v.Length);
            int at = n;
            JoinEnvelope.WriteIdentity(identity, g, ref at);
            return g;
        }

        /// <summary>The membership identity a client attached to its Listening greeting, or false
        /// when none can be read. The tail after the version and its length byte is read by
        /// <see cref="JoinEnvelope.TryReadIdentity"/>.</summary>
        public static bool TryReadIdentity(byte[] data, int length, out JoinEnvelope.Identity identity)
        {
            identity = default;
            // A frame shorter than two bytes has no length byte to find the identity tail from.
            if (data == null || length < 2) return false;
            int vlen = data[1];
            // An oversize length cannot come from ListeningFrame, so the frame is treated as
            // carrying no identity.
            if (vlen > MaxBytes) return false;
            return JoinEnvelope.TryReadIdentity(data, 2 + vlen, length, out identity);
        }

        /// <summary>The client's version identity from a <see cref="ListeningFrame(string)"/>
        /// datagram, or null when the datagram is too short, names an empty or oversize version, or
        /// is truncated.</summary>
        public static string ReadListening(byte[] data, int length)
        {
            if (data == null || length < 2) return null;
            int vlen = data[1];
            // The declared length must fit inside the received length, not just the array, since
            // the buffer may hold stale bytes past it.
            if (vlen == 0 || vlen > MaxBytes || 2 + vlen > length) return null;
            return Encoding.ASCII.GetString(data, 2, vlen);
        }
    }
}
