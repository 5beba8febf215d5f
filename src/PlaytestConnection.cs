/*
 * Checks a typed server address and turns it into a ws or wss endpoint. It also builds the invite
 * payload a client sends and, on the hosting side, compares that payload with the expected code
 * before checking room capacity.
 */
using System;
using System.Net;
using System.Text;

namespace LabScavs
{
    public static class PlaytestConnection
    {
        public const string Protocol = "LabScavs-playtest-1";
        public const int MaxCodeLength = 64;

        public static bool TryEndpoint(string input, out Uri endpoint, out string error)
        {
            endpoint = null;
            error = "Enter an HTTPS or WSS server address.";
            if (string.IsNullOrWhiteSpace(input) || input.Length > 512 || !Uri.TryCreate(input.Trim(), UriKind.Absolute, out Uri parsed)) return false;
            // https is rewritten to wss. Any other scheme except ws or wss is rejected on the next
            // line.
            string scheme = parsed.Scheme == "https" ? "wss" : parsed.Scheme;
            if (scheme != "wss" && scheme != "ws") return false;
            if (parsed.DnsSafeHost.Length > 180 || Encoding.UTF8.GetByteCount(parsed.AbsolutePath) > 96)
            { error = "Server address is too long for this transport."; return false; }
            if (!string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment) || parsed.Port <= 0 || parsed.Port > 65535)
            { error = "Use the server address without credentials, query or fragment."; return false; }
            // Plain WS is only allowed for loopback addresses.
            if (scheme == "ws" && !(IPAddress.TryParse(parsed.Host.Trim('[', ']'), out IPAddress address) && IPAddress.IsLoopback(address)))
            { error = "Internet connections require WSS (encrypted)."; return false; }
            // Sets the port explicitly so the endpoint keeps the parsed port after the scheme
            // change.
            endpoint = new UriBuilder(parsed) { Scheme = scheme, Port = parsed.Port }.Uri;
            error = "";
            return true;
        }

        /// <summary>
        /// Builds the payload as the protocol name, a bar, and the trimmed code, with a null code
        /// treated as empty.
        /// </summary>
        public static byte[] Payload(string code) => Encoding.UTF8.GetBytes(Protocol + "|" + (code ?? "").Trim());

        /// <summary>The code compare is constant-time.</summary>
        public static bool Approve(byte[] payload, string expectedCode, int players, int maximum, out string reason)
        {
            byte[] expected = Payload(expectedCode);
            // Folds any length difference into mismatch, and compares bytes only when the lengths
            // match. For example, a payload one byte short fails without the loop running.
            int mismatch = payload == null ? 1 : payload.Length ^ expected.Length;
            if (payload != null && payload.Length == expected.Length)
                for (int i = 0; i < payload.Length; i++) mismatch |= payload[i] ^ expected[i];
            if (mismatch != 0) { reason = "Wrong invite code or incompatible client."; return false; }
            // The room counts as full when the current player count has reached the maximum, so 4
            // players with a maximum of 4 are refused.
            if (players >= maximum) { reason = "Training room is full."; return false; }
            reason = "";
            return true;
        }
    }
}
