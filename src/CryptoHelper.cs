/*
 * Encrypts and decrypts text with AES, storing ciphertext as Base64 text. EncryptText and
 * DecryptText are the core pair and read the key and IV from RuntimeSecrets on each call, so
 * output decrypts only with those same values. The file helpers wrap the pair with UTF-8 file
 * reads and writes. The decrypt helpers turn any exception into an error dialog and return an
 * empty string. DecryptFileAsync reads the file asynchronously and runs the decryption on the
 * thread pool.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace WPFPasterEditor
{
    public static class CryptoHelper
    {
        public static string DecryptText(string cipherText)
        {
            var key = RuntimeSecrets.AesKeyBytes;
            var iv = RuntimeSecrets.AesIV;
            // Null is read as empty text. Input that is not valid Base64 throws FormatException
            // here, which the file wrappers catch.
            var encrypted = Convert.FromBase64String(cipherText ?? "");
            
            // Aes.Create defaults to CBC mode with PKCS7 padding. The Key and IV setters throw if
            // the byte lengths are not valid AES sizes: a 16, 24 or 32 byte key and a 16 byte IV.
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            using var ms = new MemoryStream(encrypted);
            using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var reader = new StreamReader(cs, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        public static string EncryptText(string plainText)
        {
            var key = RuntimeSecrets.AesKeyBytes;
            var iv = RuntimeSecrets.AesIV;
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
            using var writer = new StreamWriter(cs, Encoding.UTF8);
            writer.Write(plainText ?? "");
            writer.Flush();   // 关键：强制把内部缓冲区写入 CryptoStream
            cs.FlushFinalBlock();  // 再 flush 加密最后一块
            var encrypted = ms.ToArray();  // 现在 ms 已包含全部完成数据
            return Convert.ToBase64String(encrypted);
        }

        public static void EncryptTextToFile(string plainText, string outputTplPath)
        {
            var encrypted = EncryptText(plainText);
            // The file holds the Base64 string as UTF-8 text, which DecryptFile and
            // DecryptFileAsync read back the same way.
            File.WriteAllText(outputTplPath, encrypted, Encoding.UTF8);
        }

        public static string DecryptFile(string filePath)
        {
            try
            {
                var encryptedContent = File.ReadAllText(filePath, Encoding.UTF8);
                return DecryptText(encryptedContent);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"解密失败：{ex.Message}\n\n请确认：\n1. 文件是 .tpl 格式\n2. 使用了正确的加密工具加密",
                                "解密错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // An empty result marks a failure that has already been shown to the user. It
                // cannot be told apart from a file whose plaintext was empty.
                return string.Empty;
            }
        }

        public static async Task<string> DecryptFileAsync(string filePath)
        {
            try
            {
                string encryptedContent;
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    // Only the file read is awaited here, so a read failure is reported by the
                    // same catch block as a decryption failure.
                    encryptedContent = await reader.ReadToEndAsync();
                }
                // 解密是同步操作，放到后台线程执行以免阻塞 UI 线程
                return await Task.Run(() => DecryptText(encryptedContent));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"解密失败：{ex.Message}\n\n请确认：\n1. 文件是 .tpl 格式\n2. 使用了正确的加密工具加密",
                                "解密错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads a plaintext HTML file and writes its encrypted .tpl counterpart, reporting both
        /// success and failure through dialogs instead of to the caller.
        /// </summary>
        public static void EncryptFile(string inputHtmlPath, string outputTplPath)
        {
            try
            {
                var htmlContent = File.ReadAllText(inputHtmlPath, Encoding.UTF8);
                EncryptTextToFile(htmlContent, outputTplPath);
                MessageBox.Show($"✅ 加密成功！\n已生成：{System.IO.Path.GetFileName(outputTplPath)}\n\n现在可以用这个 .tpl 测试解密",
                                "加密完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller cannot detect a failed encryption.
                MessageBox.Show($"加密失败：{ex.Message}");
            }
        }
    }
}
