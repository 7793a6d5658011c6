/*
 * Encrypts and decrypts strings with DESCryptoServiceProvider at its default settings, CBC mode
 * with PKCS7 padding. Encrypt turns UTF-8 text into Base64 ciphertext, and Decrypt reverses it. A
 * value round-trips only with the same key and the same fixed IV array, which both methods repeat.
 * Auth uses the pair to keep its cached refresh request in PlayerPrefs. Errors are logged through
 * AuthLog instead of being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace _FirebaseImpl.REST {
        public static class Obfuscation {
            public static string Encrypt(string inputString, string encryptKey)
            {
                MemoryStream memStream = null;
                try
                {
                    byte[] key = new Byte[0];
                    byte[] IV = { 12, 21, 43, 17, 57, 35, 67, 27 };

                    // The key string's UTF-8 bytes become the DES key, so it must encode to
                    // exactly 8 bytes or CreateEncryptor throws.
                    key = Encoding.UTF8.GetBytes(encryptKey);

                    byte[] byteInput = Encoding.UTF8.GetBytes(inputString);

                    DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();
                    memStream = new MemoryStream();

                    var cryptoTransform = descsp.CreateEncryptor(key, IV);
                    var cryptoStream = new CryptoStream(memStream, cryptoTransform, CryptoStreamMode.Write);
                    cryptoStream.Write(byteInput, 0, byteInput.Length);
                    cryptoStream.FlushFinalBlock();
                }
                catch (Exception e)
                {
                    // The exception is only logged, and the method goes on to return whatever
                    // bytes the memory stream holds.
                    AuthLog.Error(e.Message);
                }
                return Convert.ToBase64String(memStream.ToArray());
            }

            public static string Decrypt(string inputString, string encryptKey)
            {
                MemoryStream memStream = null;
                try
                {
                    Byte[] key = new Byte[0];
                    Byte[] IV = { 12, 21, 43, 17, 57, 35, 67, 27 };

                    key = Encoding.UTF8.GetBytes(encryptKey);

                    Byte[] byteInput = new byte[inputString.Length];

                    // Input that is not valid Base64 throws FormatException here, which the catch
                    // below logs.
                    byteInput = Convert.FromBase64String(inputString);

                    DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();
                    memStream = new MemoryStream();

                    var cryptoTransform = descsp.CreateDecryptor(key, IV);
                    var cryptoStream = new CryptoStream(memStream, cryptoTransform, CryptoStreamMode.Write);
                    cryptoStream.Write(byteInput, 0, byteInput.Length);
                    // A wrong key or altered data can make this throw when the final padding does
                    // not check out.
                    cryptoStream.FlushFinalBlock();

                }
                catch (Exception e)
                {
                    AuthLog.Error(e.Message);
                }
                var encoding = System.Text.Encoding.UTF8;
                return encoding.GetString(memStream.ToArray());
            }
        }
    }
