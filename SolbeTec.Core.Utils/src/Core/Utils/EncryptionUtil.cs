/*
 * Reversibly encodes strings by XOR-ing each character with a repeating salt and wrapping the
 * UTF-8 bytes in Base64; Decrypt undoes the same steps in reverse order, so both sides must use
 * the same approach and salt.
 */
using System;
using System.Text;

namespace SolbeTec.Core.Utils
{
    public static class EncryptionUtil
    {
        public static string Encrypt(string _message, eEncryptionApproach _approach, string _salt = null)
        {
            switch(_approach)
            {
                case eEncryptionApproach.None:
                    {
                        return _message;
                    }
                case eEncryptionApproach.Password:
                    {
                        // A null salt is rejected for the Password approach, while None ignores
                        // the salt entirely.
                        if(_salt == null)
                        {
                            throw new ArgumentException(nameof(_salt));
                        }
                        char[] xored = XorString(_message, _salt);
                        var bytes = Encoding.UTF8.GetBytes(xored);
                        return ToBase64(bytes);
                    }
                default:
                    {
                        throw new ArgumentException(nameof(_approach));
                    }
            }
        }

        public static string Decrypt(string _message, eEncryptionApproach _approach, string _salt = null)
        {
            switch (_approach)
            {
                case eEncryptionApproach.None:
                    {
                        return _message;
                    }
                case eEncryptionApproach.Password:
                    {
                        if (_salt == null)
                        {
                            throw new ArgumentException(nameof(_salt));
                        }
                        byte[] bytes = FromBase64(_message);
                        // XOR with the same salt restores the original characters, because
                        // applying it twice cancels out.
                        return new string(XorString(Encoding.UTF8.GetString(bytes), _salt));
                    }
                default:
                    {
                        throw new ArgumentException(nameof(_approach));
                    }
            }
        }

        /// <summary>
        /// Each character is XOR-ed with the salt character at i modulo the salt length, so a
        /// five-character message with a two-character salt uses salt indices 0, 1, 0, 1, 0; for
        /// instance 'A' (0x41) XOR 'b' (0x62) gives 0x23. The result has the message's length, and
        /// an empty salt with a non-empty message throws DivideByZeroException.
        /// </summary>
        public static char[] XorString(string _message, string _salt)
        {
            int messageLength = _message.Length;
            int saltLength = _salt.Length;
            char[] result = new char[messageLength];

            for (int i = 0; i < messageLength; i++)
            {
                char messageCharacter = _message[i];
                char saltCharacter = _salt[i % saltLength];
                result[i] = (char)(messageCharacter ^ saltCharacter);
            }
            return result;
        }

        public static string ToBase64(byte[] _array)
        {
            return Convert.ToBase64String(_array);
        }

        public static byte[] FromBase64(string _message)
        {
            return Convert.FromBase64String(_message);
        }
    }
}
