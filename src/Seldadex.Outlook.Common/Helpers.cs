/*
 * Static helpers for the add-in: DPAPI encryption of stored passwords, SecureString conversion,
 * Newtonsoft.Json shortcuts, SHA-1 hashing, shell launching, a registry probe for Outlook 12.0,
 * and shrinking an image into a 32 by 32 ribbon icon. Encrypt and Decrypt are a pair. A value
 * decrypts only with the same constant entropy and under the same Windows user, and Settings
 * relies on both to store passwords.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common
{
    public static class Helpers
    {
        public const string SilentUpgradeSetupStartArgument = "/SilentUpgrade";
        /// <summary>
        /// Passed to DPAPI as optional entropy; Encrypt and Decrypt must use the same value, or
        /// every stored cipher fails with CryptographicException.
        /// </summary>
        private const string Salt = "ENTROPY_PLACEHOLDER";
        /// <summary>
        /// Encodes as UTF-16, protects in the current-user scope and returns Base64, so only the
        /// same Windows user can decrypt it.
        /// </summary>
        public static string Encrypt(this string password)
        {
            var plainTextPassword = Encoding.Unicode.GetBytes(password);
            var saltBytes = Encoding.Unicode.GetBytes(Salt);
            byte[] encryptedBytes = ProtectedData.Protect(plainTextPassword, saltBytes, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedBytes);
        }
        public static string Decrypt(this string cipher)
        {
            // Input that is not Base64 throws FormatException here; a cipher from another user or
            // other entropy throws CryptographicException in Unprotect.
            var cipherBytes = Convert.FromBase64String(cipher);
            var saltBytes = Encoding.Unicode.GetBytes(Salt);
            byte[] plainBytes = ProtectedData.Unprotect(cipherBytes, saltBytes, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(plainBytes);
        }
        public static string ToOrdinaryString(this SecureString value)
        {
            // The BSTR is unmanaged memory holding the plain text, and the finally block frees it
            // even if the copy throws.
            IntPtr ptr = Marshal.SecureStringToBSTR(value);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.FreeBSTR(ptr);
            }
        }
        public static TResult FromJson<TResult>(this string value)
        {
            return JsonConvert.DeserializeObject<TResult>(value);
        }
        public static SecureString ToSecureString(this string value)
        {
            var secureString = new SecureString();
            foreach (var chr in value) secureString.AppendChar(chr);
            return secureString;
        }
        public static string ToJson(this Object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }
        public static string CalculateSHA1(Stream stream)
        {
            // Hashes from the stream's current position to its end; BitConverter gives
            // "AB-CD-...", so removing the dashes leaves 40 uppercase hex digits.
            var sha1 = new SHA1CryptoServiceProvider();
            return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
        }
        public static void RunCommand(string url)
        {
            Process proc = new Process();
            // Shell execute opens a URL in its registered handler instead of running it as a
            // program.
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.FileName = url;
            proc.Start();
        }
        public static bool IsOffice2007Installed()
        {
            // Outlook 12.0 counts as installed if its InstallRoot key exists in either the native
            // or the 32-bit registry view; Any stops at the first hit.
            string[] keys = new string[]{
                @"Software\Microsoft\Office\12.0\Outlook\InstallRoot",
                @"Software\Wow6432Node\Microsoft\Office\12.0\Outlook\InstallRoot"
            };
            return keys.Any(key =>
                {
                    using (var subKey = Registry.LocalMachine.OpenSubKey(key))
                    {
                        return subKey != null;
                    }
                });
        }
        /// <summary>
        /// Scales the longer side to 32 and centres the result on a 32 by 32 canvas. A square image
        /// of any size comes back as the same instance, unscaled. A drawing failure is logged and
        /// yields null.
        /// </summary>
        public static Image ResizeImageToRibbonIcon(Image image)
        {
            if (image == null || image.Width == image.Height)
            {
                // ignore null and it is already square
                return image;
            }
            var newHeight = 32;
            var newWidth = 32;
            double ratio;
            // Example: 64 by 32 gives ratio 0.5, newHeight 16 and newWidth 32; the offsets below
            // become 0 and 8, so the image fills (0, 8, 32, 16).
            if (image.Width > image.Height)
            {
                ratio = 32.0 / image.Width;
                newHeight = (int)(image.Height * ratio);
            }
            else
            {
                ratio = 32.0 / image.Height;
                newWidth = (int)(image.Width * ratio);
            }

            Image thumb = null;
            try
            {
                // Keeps the source pixel format, except an indexed one: Graphics.FromImage cannot
                // draw into that, so such an icon is drawn in 32-bit ARGB.
                var pixelFormat = (image.PixelFormat & System.Drawing.Imaging.PixelFormat.Indexed) != 0
                    ? System.Drawing.Imaging.PixelFormat.Format32bppArgb
                    : image.PixelFormat;
                thumb = new Bitmap(32, 32, pixelFormat);
                using (Graphics graphic = Graphics.FromImage(thumb))
                {
                    graphic.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                    // Half the unused space on each axis centres the image; the axis already at 32
                    // gets offset 0.
                    var horizontalOffset = Math.Abs(newWidth - 32) / 2;
                    var verticalOffset = Math.Abs(newHeight - 32) / 2;

                    graphic.DrawImage(image, new Rectangle(horizontalOffset, verticalOffset, newWidth, newHeight));
                }
                return thumb;
            }
            catch (ArgumentException argumentException)
            {
                Logger.ErrorException("Error resizing icon",argumentException);
                // The half-built bitmap is disposed so its GDI+ resources are released before
                // returning null.
                if (thumb != null)
                {
                    thumb.Dispose();
                }
                return null;
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
