/*
 * Computes SHA-1 and MD5 digests of a file's contents and returns them as uppercase hexadecimal
 * strings with no separators. Both public methods open the file read-only through GetFileStream
 * and hash the whole stream. They then format the digest bytes with BitConverter. Any exception is
 * reported through dbg.Show and swallowed, so callers get the initial empty result instead of an
 * exception.
 */
using System;
using System.Text;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using norrefen.Views;
using norrefen.Model;
using System.Windows;
using SharpUpnp;

namespace norrefen.Presenters
{
    class Hasher
    {
        public Hasher() { }    
    }

    // This class hash a file with SHA1 and MD5 hashing algorithms
    public class DThasher
    {
        // static helpers only, so privatize constructor. No instances possible
        private DThasher() { }

        //convert a string type data into binary data
        private static byte[] ConvertStringToByteArray(String data)
        {
            // UnicodeEncoding encodes as UTF-16 little-endian, two bytes per character, so "ab"
            // becomes four bytes.
            return (new UnicodeEncoding()).GetBytes(data);
        }

        //get the stream for the file
        private static FileStream GetFileStream(String pathName)
        {
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing; the digest then reflects the bytes present when they are read.
            return new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        //get the SHA1 hash of the file
        public static String GetSHA1Hash(String pathName)
        {
            // Stays empty unless hashing and formatting both succeed, so an empty return marks a
            // failure.
            String strResult = "";
            String strHashData = "";

            byte[] arrbytHashValue;
            FileStream oFileStream = null;

            System.Security.Cryptography.SHA1CryptoServiceProvider osha1 =
              new System.Security.Cryptography.SHA1CryptoServiceProvider();

            try
            {
                // The using block closes the stream whether ComputeHash completes or throws.
                using (oFileStream = GetFileStream(pathName))
                {
                    arrbytHashValue = osha1.ComputeHash(oFileStream);
                }
                // BitConverter produces pairs like "A1-0F-…"; removing the dashes leaves 40 hex
                // characters for SHA-1's 20 bytes.
                strHashData = System.BitConverter.ToString(arrbytHashValue);
                strHashData = strHashData.Replace("-", "");
                strResult = strHashData;
            }
            catch (System.Exception ex)
            {
                // A missing file or denied access lands here; the error is shown and the method
                // falls through to return the empty result.
                dbg.Show(ex.ToString(), "GetSHA1Hash");
            }

            return strResult;
        }

        //get the MD5 hash of the file
        public static String GetMD5Hash(String pathName)
        {
            String strResult = "";
            String strHashData = "";

            byte[] arrbytHashValue;
            FileStream oFileStream = null;

            System.Security.Cryptography.MD5CryptoServiceProvider md5Hasher =
              new System.Security.Cryptography.MD5CryptoServiceProvider();

            try
            {
                using (oFileStream = GetFileStream(pathName))
                {
                    arrbytHashValue = md5Hasher.ComputeHash(oFileStream);
                }
                // MD5 yields 16 bytes, so after the dashes are removed the string is 32 hex
                // characters.
                strHashData = System.BitConverter.ToString(arrbytHashValue);
                strHashData = strHashData.Replace("-", "");
                strResult = strHashData;
            }
            catch (System.Exception ex)
            {
                dbg.Show(ex.ToString(), "GetMD5Hash");
            }

            return strResult;
        }
    }
}
