/*
 * Turns a DER-encoded RSA private key into RSAParameters; the key can be a bare PKCS#1
 * RSAPrivateKey or one wrapped in an unencrypted PKCS#8 PrivateKeyInfo. Parse tries PKCS#1 first;
 * if that throws, UnwrapPkcs8 strips the outer structure and the inner octet string goes through
 * the same decoder. Bytes are read by hand with a BinaryReader, checking tags and lengths, and any
 * failure ends in one generic exception.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace Captain_EPM_Addin.Core.Security
{
    public static class Pkcs8Parser
    {
        /// <summary>
        /// Expects raw DER bytes, not PEM text. Inner exceptions are discarded, so callers only
        /// ever see the generic message.
        /// </summary>
        public static RSAParameters Parse(byte[] keyBytes)
        {
            // Try Standard PKCS#1
            try { return DecodeRsaPrivateKey(keyBytes); }
            catch (Exception) 
            {
                // Try PKCS#8
                try 
                {
                    byte[] p1 = UnwrapPkcs8(keyBytes);
                    return DecodeRsaPrivateKey(p1);
                }
                catch (Exception)
                {
                    throw new Exception("Could not parse Private Key as PKCS#1 or PKCS#8. Ensure it is an RSA Private Key (2048-bit+) and NOT password protected.");
                }
            }
        }

        /// <summary>
        /// Only a long-form sequence length of one or two bytes is accepted. After the version, the
        /// eight integers are read in fixed order: modulus, public exponent, private exponent, both
        /// primes, both CRT exponents, coefficient.
        /// </summary>
        private static RSAParameters DecodeRsaPrivateKey(byte[] privkey)
        {
            byte[] MODULUS, E, D, P, Q, DP, DQ, IQ;

            // BinaryReader reads in little-endian order
            using (MemoryStream mem = new MemoryStream(privkey))
            using (BinaryReader binr = new BinaryReader(mem))
            {
                    ushort twobytes = 0;
                    twobytes = binr.ReadUInt16();
                    if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                        binr.ReadByte();	//advance 1 byte
                    else if (twobytes == 0x8230)
                        binr.ReadInt16();	//advance 2 bytes
                    else
                        throw new Exception("Missing Sequence Tag (0x30)");

                    twobytes = binr.ReadUInt16();
                    // In little-endian order this is bytes 02 01: an INTEGER tag with a one-byte
                    // length, followed by the version byte checked next.
                    if (twobytes != 0x0102) //version number
                        throw new Exception("Missing Integer Version Tag");
                    byte bt = binr.ReadByte();
                    if (bt != 0x00)
                        throw new Exception("Invalid Version (Expected 0)");

                    MODULUS = ReadInteger(binr);
                    E = ReadInteger(binr);
                    D = ReadInteger(binr);
                    P = ReadInteger(binr);
                    Q = ReadInteger(binr);
                    DP = ReadInteger(binr);
                    DQ = ReadInteger(binr);
                    IQ = ReadInteger(binr);
            }

            // RSAParameters expects D to be as long as the modulus and the CRT values to be half
            // that length, so leading zeros stripped during reading are restored. For a 256-byte
            // modulus, P is padded to (256+1)/2 = 128 bytes, so a 127-byte P gains one zero byte.
            return new RSAParameters
            {
                Modulus = MODULUS,
                Exponent = E,
                D = PadLeft(D, MODULUS.Length),
                P = PadLeft(P, (MODULUS.Length + 1) / 2),
                Q = PadLeft(Q, (MODULUS.Length + 1) / 2),
                DP = PadLeft(DP, (MODULUS.Length + 1) / 2),
                DQ = PadLeft(DQ, (MODULUS.Length + 1) / 2),
                InverseQ = PadLeft(IQ, (MODULUS.Length + 1) / 2)
            };
        }

        private static byte[] ReadInteger(BinaryReader binr)
        {
            int count = GetIntegerSize(binr);
            return binr.ReadBytes(count);
        }

        private static byte[] PadLeft(byte[] value, int length)
        {
            if (value.Length >= length) return value;
            byte[] padded = new byte[length];
            Buffer.BlockCopy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }

        /// <summary>
        /// A length byte of 0x82 means two big-endian length bytes, rebuilt here through a
        /// little-endian array: bytes 01 01 give 257. Leading 0x00 bytes are then consumed and
        /// subtracted, so 257 bytes starting with one zero give a count of 256. The stream then
        /// steps back one byte so that the first non-zero byte is read next.
        /// </summary>
        private static int GetIntegerSize(BinaryReader binr)
        {
            byte bt = 0;
            byte lowbyte = 0x00;
            byte highbyte = 0x00;
            int count = 0;
            bt = binr.ReadByte();
            if (bt != 0x02) //expect integer
                throw new Exception("Expect Integer Tag 0x02");
                
            bt = binr.ReadByte();
            if (bt == 0x81)
                count = binr.ReadByte(); 
            else if (bt == 0x82)
            {
                highbyte = binr.ReadByte(); 
                lowbyte = binr.ReadByte();
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   
                count = BitConverter.ToInt32(modint, 0);
            }
            else
                count = bt;
                                 
            int next;
            while ((next = binr.BaseStream.ReadByte()) == 0x00) 
            {  
                count -= 1;
            }
            if (next != -1) binr.BaseStream.Position -= 1;
            return count; 
        }

        /// <summary>
        /// Skips the algorithm identifier by its length without checking which algorithm it names,
        /// then returns the octet string's contents as the PKCS#1 key.
        /// </summary>
        private static byte[] UnwrapPkcs8(byte[] pkcs8)
        {
            using (MemoryStream ms = new MemoryStream(pkcs8))
            using (BinaryReader sr = new BinaryReader(ms))
            {
                if (sr.ReadByte() != 0x30) throw new Exception("PKCS8: Missing Sequence");
                ReadLen(sr);
                
                if (sr.ReadByte() != 0x02 || sr.ReadByte() != 0x01 || sr.ReadByte() != 0x00) throw new Exception("PKCS8: Invalid Version");
                
                if (sr.ReadByte() != 0x30) throw new Exception("PKCS8: Missing AlgId Sequence");
                int algIdLen = ReadLen(sr);
                ms.Seek(algIdLen, SeekOrigin.Current);
                
                if (sr.ReadByte() != 0x04) throw new Exception("PKCS8: Missing OctetString");
                int octetLen = ReadLen(sr);
                return sr.ReadBytes(octetLen);
            }
        }

        /// <summary>
        /// Below 0x80 the byte itself is the length; otherwise its low bits give the number of
        /// big-endian bytes that follow, at most four. For example, 82 04 A8 gives 1192.
        /// </summary>
        private static int ReadLen(BinaryReader sr)
        {
            byte lenByte = sr.ReadByte();
            if (lenByte < 0x80) return lenByte;
            int lenBytes = lenByte - 0x80;
            if (lenBytes > 4) throw new Exception("Length too large");
            int len = 0;
            for (int i = 0; i < lenBytes; i++) len = (len << 8) | sr.ReadByte();
            return len;
        }
    }
}
