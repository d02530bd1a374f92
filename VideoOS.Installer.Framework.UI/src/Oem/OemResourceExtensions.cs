using System.Formats.Nrbf;
using System.IO;
using System.Windows.Media.Imaging;

namespace VideoOS.Installer.Framework.UI.Oem
{
    /// <summary>
    /// Provides extension methods for working with embedded OEM resources.
    /// </summary>
    public static class OemResourceExtensions
    {
        /// <summary>
        /// Converts a Base64-encoded BinaryFormatter-serialized System.Drawing.Bitmap to a WPF BitmapImage.
        /// </summary>
        /// <param name="base64Data">The Base64-encoded BinaryFormatter string from OemResource.Data property.</param>
        /// <returns>A BitmapImage that can be used in WPF Image controls, or null if conversion fails.</returns>
        public static BitmapImage? GetBitmapFromResourceObject(string base64Data)
        {
            // Null or whitespace means no image. Malformed Base64 still throws FormatException
            // from the conversion below.
            if (base64Data is null || string.IsNullOrWhiteSpace(base64Data))
            {
                return null;
            }

            byte[] binaryData = Convert.FromBase64String(base64Data);

            byte[]? imageBytes;
            using (MemoryStream nrbfStream = new(binaryData))
            {
                try
                {
                    // Decode NRBF payload for the known OemResource-like class and extract byte[] Data field.
                    ClassRecord root = NrbfDecoder.DecodeClassRecord(nrbfStream);
                    ArrayRecord dataArray = root.GetArrayRecord("Data");
                    imageBytes = (byte[]?)dataArray.GetArray(typeof(byte[]), allowNulls: true);
                }
                catch (Exception)
                {
                    throw new InvalidDataException("Disallowed type deserialization attempt!");
                }
            }
            
            // Create a MemoryStream from the raw image bytes
            using var imageStream = new MemoryStream(imageBytes);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets imageStream be disposed
            // when the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = imageStream;  // This accepts Stream
            bitmap.EndInit();
            return bitmap;
        }
    }
}
