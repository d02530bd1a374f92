/*
 * Turns a base64 string into a frozen WPF bitmap. If the decoded bytes start with a known image
 * signature, they are used as the image directly. Otherwise they are read as an NRBF class record
 * whose "Data" member holds the image bytes.
 */
using System;
using System.Formats.Nrbf;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public static class OemExtensionsHelper
    {
        public static BitmapImage? GetBitmapFromResourceObject(string base64Data)
        {
            // Null, empty or whitespace input gives null; malformed base64 still makes
            // Convert.FromBase64String throw a FormatException.
            if (string.IsNullOrWhiteSpace(base64Data))
            {
                return null;
            }

            var serializedData = Convert.FromBase64String(base64Data);

            // The payload is either raw image bytes or an NRBF record holding them.
            byte[] rawData;
            using (var serialized = new MemoryStream(serializedData))
            {
                try
                {
                    // The signature check runs first, so plain image files never reach the NRBF
                    // decoder.
                    if (IsRawImageData(serializedData))
                    {
                        rawData = serializedData;
                    }
                    else
                    {
                        var record = NrbfDecoder.DecodeClassRecord(serialized);
                        // The record must have an array member named "Data" that converts to a
                        // byte array.
                        rawData = (byte[])record.GetArrayRecord("Data").GetArray(typeof(byte[]));
                    }
                }
                catch (SerializationException)
                {
                    // Fallback in case the payload is already a raw byte array.
                    rawData = serializedData;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a missing member or a failed cast, is rethrown as
                    // InvalidDataException with the original as the inner exception.
                    throw new InvalidDataException("Disallowed type deserialization attempt!", ex);
                }
            }

            using var resourceStream = new MemoryStream(rawData);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after
            // resourceStream is disposed when the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = resourceStream;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // one that created it.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Only leading magic bytes are compared; input shorter than four bytes never counts as an
        /// image, so the later checks never read past index 3 except the PNG check, which needs
        /// eight bytes.
        /// </summary>
        private static bool IsRawImageData(byte[] data)
        {
            if (data.Length < 4)
            {
                return false;
            }

            // PNG header
            if (data.Length >= 8
                && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
                && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
            {
                return true;
            }

            // JPEG
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                return true;
            }

            // BMP
            if (data[0] == (byte)'B' && data[1] == (byte)'M')
            {
                return true;
            }

            // GIF
            if (data[0] == (byte)'G' && data[1] == (byte)'I' && data[2] == (byte)'F')
            {
                return true;
            }

            // ICO
            if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01 && data[3] == 0x00)
            {
                return true;
            }

            return false;
        }
    }
}
