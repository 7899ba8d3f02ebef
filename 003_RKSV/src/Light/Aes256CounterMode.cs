/*
 * The outer class only sets up an unpadded ECB AES instance and hands it, with the key and the
 * initial counter block, to the nested transform that does the counter work; the IV arguments are
 * never used. Each new transform starts again from the initial counter block, so two transforms
 * made with one key produce the same keystream.
 */
using System;
using System.Security.Cryptography;

namespace RKSV.Light
{
    /// <summary>
    /// AES-256 in counter mode: each counter block is encrypted with AES and XORed with the data,
    /// and the counter, starting at the initial counter block, counts up big-endian per block.
    /// Encryption and decryption are the same transform.
    /// </summary>
    public class Aes256CounterMode : SymmetricAlgorithm
    {
        private readonly byte[] m_counter;
        private readonly Aes m_aes;

        public Aes256CounterMode(byte[] counter)
        {
            // 16 bytes is AES's block size. The array is kept by reference, so changing it later
            // changes what new transforms start from.
            if (counter == null || counter.Length != 16)
                throw new ArgumentException("The initial counter block must be 16 bytes long.", "counter");

            m_counter = counter;
            m_aes = Aes.Create();
            // Unpadded ECB turns AES into a plain one-block cipher, which is what encrypting each
            // counter block needs.
            m_aes.Mode = CipherMode.ECB;
            m_aes.Padding = PaddingMode.None;
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] ignoredIV)
        {
            return new CounterModeCryptoTransform(m_aes, rgbKey, m_counter);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] ignoredIV)
        {
            return new CounterModeCryptoTransform(m_aes, rgbKey, m_counter);
        }

        public override void GenerateKey()
        {
            m_aes.GenerateKey();
        }

        public override void GenerateIV()
        {
            // The counter block takes the place of an IV.
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_aes.Dispose();
            base.Dispose(disposing);
        }

        private class CounterModeCryptoTransform : ICryptoTransform
        {
            private readonly byte[] m_counter;
            private readonly ICryptoTransform m_encryptor;

            public CounterModeCryptoTransform(SymmetricAlgorithm aes, byte[] key, byte[] counter)
            {
                // The key length is checked only here, when a transform is created, not in the
                // outer class.
                if (key == null || key.Length != 32)
                    throw new ArgumentException("The AES-256 key must be 32 bytes long.", "key");

                // The counter is cloned so that incrementing it affects only this transform and
                // the outer class's initial block stays as given.
                m_counter = (byte[])counter.Clone();
                // ECB does not use the zero IV; it is passed only because the method takes one.
                m_encryptor = aes.CreateEncryptor(key, new byte[16]);
            }

            public int InputBlockSize { get { return 16; } }

            public int OutputBlockSize { get { return 16; } }

            public bool CanTransformMultipleBlocks { get { return true; } }

            /// <summary>
            /// A transform cannot be reused because its counter keeps advancing and cannot return
            /// to the start of the stream.
            /// </summary>
            public bool CanReuseTransform { get { return false; } }

            /// <summary>
            /// A new keystream block is made at i = 0, 16, 32 and so on, counted within this call.
            /// A call with 20 bytes therefore uses two counter blocks and only 4 bytes of the
            /// second. To keep one continuous stream, every call but the last must pass a multiple
            /// of 16 bytes, which CryptoStream does given the 16-byte InputBlockSize.
            /// </summary>
            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                byte[] keystream = new byte[16];
                for (int i = 0; i < inputCount; i++)
                {
                    if (i % 16 == 0)
                    {
                        m_encryptor.TransformBlock(m_counter, 0, 16, keystream, 0);
                        IncrementCounter();
                    }
                    outputBuffer[outputOffset + i] = (byte)(inputBuffer[inputOffset + i] ^ keystream[i % 16]);
                }
                return inputCount;
            }

            /// <summary>
            /// Takes any length, including a partial or empty last block. For 5 bytes one counter
            /// block is encrypted and its first 5 keystream bytes are used; for 0 bytes no counter
            /// is used and an empty array comes back.
            /// </summary>
            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                byte[] output = new byte[inputCount];
                TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
                return output;
            }

            /// <summary>
            /// Big-endian increment with carry: ...00 FF becomes ...01 00, and a block of all FF
            /// bytes wraps to all zeros.
            /// </summary>
            private void IncrementCounter()
            {
                for (int i = m_counter.Length - 1; i >= 0; i--)
                {
                    if (++m_counter[i] != 0)
                        break;
                }
            }

            public void Dispose()
            {
                m_encryptor.Dispose();
            }
        }
    }
}
