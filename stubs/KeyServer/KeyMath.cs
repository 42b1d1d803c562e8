// Stand-in key arithmetic shared by the key server stand-in and the reader stand-in: the reader's key
// request and its verification value, as both sides compute them. Not the real key scheme.
using System;
using System.Security.Cryptography;
using System.Text;

static class KeyMath
{
    /// <summary>The reader's key request for a slot: computed from its serial number and the slot.</summary>
    public static string Request(string serial, string slot)
    {
        return Hash("REQ" + serial + slot, 16);
    }

    /// <summary>The verification value of a loaded key (hex).</summary>
    public static string Check(string key)
    {
        return Hash("KCV" + key, 8);
    }

    /// <summary>The first bytes of the text's SHA-256, as upper-case hex.</summary>
    public static string Hash(string text, int bytes)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(text)), 0, bytes).Replace("-", "");
    }
}
