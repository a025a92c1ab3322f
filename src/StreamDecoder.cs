/*
 * Decodes a stream whose first byte, after bitwise inversion, selects DES decryption with bit 0x2
 * and Deflate decompression with bit 0x8, applied in that order. Three more header bytes are
 * skipped. Decryption then reads an 8-byte IV, an 8-byte key and the rest of the stream. Both
 * stages write into static MemoryStreams shared across calls, so results are copied out with
 * ToArray, and DecodeSynchronized wraps the decode in a lock on syncRoot. When neither flag is
 * set, the bytes after the four-byte header are returned unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace Monitoring
{
    internal class StreamDecoder
    {
        private static readonly object syncRoot;
        private static readonly int decryptedCapacity;
        private static readonly int inflatedCapacity;
        
        private static readonly MemoryStream decryptedBuffer = null;
        private static readonly MemoryStream inflatedBuffer = null;
        
        private static readonly byte keyMarker;
        
        static StreamDecoder()
        {
            decryptedCapacity = int.MaxValue;
            inflatedCapacity = int.MinValue;
            
            decryptedBuffer = new MemoryStream(0);
            inflatedBuffer = new MemoryStream(0);
            
            syncRoot = new object(); 
        }
        
        /// <summary>
        /// Cuts FullName at its first comma to get the simple name. If there is no comma, the whole
        /// FullName is returned.
        /// </summary>
        private static string GetSimpleName(Assembly assembly)
        {
            string name = assembly.FullName;
            int commaIndex = name.IndexOf(',');
            if (commaIndex >= 0) name = name.Substring(0, commaIndex);
            return name;
        }
        
        /// <summary>
        /// Parses the 16 hex digits after the token prefix in FullName and returns them as 8 bytes
        /// in text order. For example, 0123456789abcdef becomes 01 23 45 67 89 ab cd ef. It returns
        /// null for a missing token, a token starting with n, or any failure, which the empty catch
        /// swallows.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                var fullName = assembly.FullName;
                int tokenIndex = fullName.IndexOf("PublicKeyToken=");
                if (tokenIndex < 0)
                {
                    tokenIndex = fullName.IndexOf("publickeytoken=");
                }
                if (tokenIndex >= 0)
                {
                    // 15 is the length of the PublicKeyToken= prefix, so the index now points at
                    // the first hex digit.
                    tokenIndex += 15;
                    if (fullName[tokenIndex] == 'n' || fullName[tokenIndex] == 'N') return null;
                    string tokenText = fullName.Substring(tokenIndex, 16);
                    long tokenValue = long.Parse(tokenText, NumberStyles.HexNumber);
                    byte[] tokenBytes = BitConverter.GetBytes(tokenValue);
                    // On a little-endian machine BitConverter puts the low byte first, so
                    // reversing restores the order of the hex text.
                    Array.Reverse(tokenBytes);
                    return tokenBytes;
                }
            }
            catch { }
            
            return null;
        }

        /// <summary>
        /// Holds the lock on syncRoot for the whole decode, so calls made through here never
        /// interleave on the shared buffers.
        /// </summary>
        internal static byte[] DecodeSynchronized(Stream input)
        {
            lock (syncRoot)
            {
                return DecodeStream(97L, input);
            }
        }

        internal static byte[] DecodeWithFallback(long keyId, Stream input)
        {
            try
            {
                return DecodeSynchronized(input);
            }
            catch (System.Security.HostProtectionException)
            {
                // Runs the same decode without taking the lock when taking it raises
                // HostProtectionException.
                return DecodeStream(97L, input);
            }
        }
       
        internal static byte[] DecodeStream(long keyId, Stream input)
        {
            Stream source = input;
            MemoryStream result = null;
            
            // The byte is inverted, so a flag bit is set when the stored bit is clear. At end of
            // stream, ReadByte's -1 inverts to 0 and no stage runs.
            ushort flags = (ushort)input.ReadByte();
            flags = (ushort)~(ulong)flags;
            
            int headerIndex;
            for (headerIndex = 1; headerIndex < 4; headerIndex++)
            {
                input.ReadByte();
            }

            if ((flags & 0x2) != 0)
            {
                using var des = new DESCryptoServiceProvider();
                var iv = new byte[8];
                input.Read(iv, 0, 8);
                des.IV = iv;
                var key = new byte[8];
                input.Read(key, 0, 8);
                bool keyIsEmpty = true;
            
                foreach (byte b in key)
                {
                    if (0 != b)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }

                // A key of eight zero bytes is replaced by the executing assembly's public key
                // token.
                if (keyIsEmpty)
                {
                    key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                des.Key = key;
            
                if(null == decryptedBuffer)
                {
                    if(int.MaxValue == decryptedCapacity)
                    {
                        decryptedBuffer.Capacity = (int)input.Length;
                    }
                    else
                    {
                        decryptedBuffer.Capacity = decryptedCapacity;
                    }
                }
                
                // Rewinding and truncating keeps bytes from an earlier call out of this result.
                decryptedBuffer.Position = 0L;
                decryptedBuffer.SetLength(0L);
                using var decryptor = des.CreateDecryptor();
                int inputBlockSize = decryptor.InputBlockSize;
                int outputBlockSize = decryptor.OutputBlockSize;
                var outputBlock = new byte[outputBlockSize];
                var inputBlock = new byte[inputBlockSize];
                int position = (int)input.Position;
                
                // The loop passes blocks to TransformBlock only while more than one block remains,
                // so the last block always reaches TransformFinalBlock, which removes the padding.
                // Example: with 8-byte blocks and 24 bytes after the key, 16 bytes go through the
                // loop and the last 8 through TransformFinalBlock.
                while (position + inputBlockSize < input.Length)
                {
                    input.Read(inputBlock, 0, inputBlockSize);
                    int transformedCount = decryptor.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                    decryptedBuffer.Write(outputBlock, 0, transformedCount);
                    position += inputBlockSize;
                }
                
                input.Read(inputBlock, 0, (int)(input.Length - position));
                var finalBlock = decryptor.TransformFinalBlock(inputBlock, 0, (int)(input.Length - position));
                decryptedBuffer.Write(finalBlock, 0, finalBlock.Length);
                
                // When both flags are set, Deflate reads the decrypted bytes from their start
                // instead of the raw input.
                source = decryptedBuffer;
                source.Position = 0L;
                result = decryptedBuffer;
            }

            if ((flags & 0x8) != 0)
            {
                if(null == inflatedBuffer)
                {
                    if(int.MinValue == inflatedCapacity)
                    {
                        inflatedBuffer.Capacity = (int)source.Length * 2;
                    }
                    else
                    {
                        inflatedBuffer.Capacity = inflatedCapacity;
                    }
                }
                
                inflatedBuffer.Position = 0L;
                inflatedBuffer.SetLength(0L);
                // leaveOpen keeps the caller's stream and the shared buffer usable after disposal.
                using var inflater = new DeflateStream(source, CompressionMode.Decompress, true);

                int chunkSize = 1000;
                var chunk = new byte[chunkSize];
                int bytesRead;

                do
                {
                    // A read may return fewer than 1000 bytes before the end; only 0 ends it.
                    bytesRead = inflater.Read(chunk, 0, chunkSize);
                    if (bytesRead > 0) inflatedBuffer.Write(chunk, 0, bytesRead);
                } while (bytesRead > 0);
                
                result = inflatedBuffer;
            }

            // result is set only when at least one stage ran. ToArray copies the data out, so
            // later calls that reuse the shared buffers leave the returned array unchanged.
            if (result != null)
                return result.ToArray();

            // With neither flag set, this returns whatever follows the header in the input.
            byte[] remaining = new byte[input.Length - input.Position];
            input.Read(remaining, 0, remaining.Length);
            return remaining;
        }
    }
}
