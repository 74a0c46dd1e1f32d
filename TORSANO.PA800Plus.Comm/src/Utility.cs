namespace TORSANO.PA800Plus.Comm
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;

    using Microsoft.Win32;


    using TORSANO.PA800PlusResources;


    internal static class Utility
    {
        /// <summary>
        /// The number of trailing bytes dropped by ConvertByteArrayToString.
        /// </summary>
        private const int CByteSize4 = 4;

        #region Methods

        /// <summary>
        /// Conert byte array to hex string
        /// </summary>
        /// <param name="byteArray">input byte array</param>
        /// <returns>converted hex string</returns>
        internal static string ConvertByteArrayToHexString(byte[] byteArray)
        {
            string hexaString = string.Empty;
            // Throws on null input; empty input gives an empty string. Example: {0x0A, 0xFF} gives
            // "0AFF".
            foreach (byte item in byteArray)
            {
                hexaString += item.ToString("X2");
            }
            return hexaString;
        }

        /// <summary>
        /// Conert byte array to hex string with space seperation
        /// </summary>
        /// <param name="byteArray">input byte array</param>
        /// <returns>converted hex string with space seperation</returns>
        internal static string ConvertByteArrayToHexStringWithSpaces(byte[] byteArray)
        {
            string hexaString = string.Empty;
            foreach (byte item in byteArray)
            {
                // Each byte is followed by a space, so the result ends with a trailing space.
                hexaString += item.ToString("X2") + " ";
            }
            return hexaString;
        }

        /// <summary>
        /// converts ascii to hex string
        /// </summary>
        /// <param name="asciiString">ascii string</param>
        /// <returns>Hex string</returns>
        internal static string ConvertToHex(string asciiString)
        {
            string result = string.Empty;
            string str = asciiString;
            for (int i = 0; i < str.Length; i++)
            {
                // Each UTF-16 code unit becomes at least two lowercase hex digits, so "A" gives
                // "41", and chars above 0xFF give more digits.
                int value = str[i];
                result += string.Format("{0:x2}", Convert.ToUInt32(value.ToString(CultureInfo.InvariantCulture)));
            }

            return result;
        }

        /// <summary>
        /// This function read a value form registry
        /// </summary>
        /// <param name="key">registry item</param>
        /// <param name="valueName">registry name</param>
        /// <returns>Read registry value</returns>
        internal static string ReadHKLMRegistryEntry(string key, string valueName)
        {
            // A missing key or a missing value gives an empty string, never null.
            string value = string.Empty;
            object result = null;
            RegistryKey rkRegistryKey = null;

            try
            {
                // The key is opened read-only and is always closed, even when GetValue throws.
                rkRegistryKey = Registry.LocalMachine.OpenSubKey(key, false);
                if (rkRegistryKey != null)
                {
                    result = rkRegistryKey.GetValue(valueName);
                }
            }
            finally
            {
                if (rkRegistryKey != null)
                {
                    rkRegistryKey.Close();
                }
            }


            if (result != null)
            {
                value = result.ToString();
            }

            return value;
        }


        /// <summary>
        /// Converts byte array to string
        /// </summary>
        /// <param name="byteArray">bye array</param>
        /// <returns>Converted string</returns>
        internal static string ConvertByteArrayToString(byte[] byteArray)
        {
            string returnValue = string.Empty;
            int i = 0;
            // Inputs of four bytes or less are kept whole, and longer inputs lose their last four
            // bytes. Example: 6 bytes give 2 chars.
            if (byteArray.Length > 4)
            {
                ////ignore last four bytes(CkSum and CR)+1
                i = CByteSize4;
            }

            for (int j = 0; j < byteArray.Length - i; j++)
            {
                // Each byte is cast straight to a char, so there is no decoding beyond Latin-1.
                returnValue += ((char)byteArray[j]).ToString();
            }

            return returnValue;
        }

        /// <summary>
        /// Converts byte array with terminator to string
        /// </summary>
        /// <param name="byteArray">bye array</param>
        /// <returns>Converted string</returns>
        internal static string ConvertByteArrayWithTerminatorToString(byte[] byteArray)
        {
            string returnValue = string.Empty;
            int i = 0;
            // Inputs of two bytes or less are kept whole, and longer inputs lose their last two
            // bytes.
            if (byteArray.Length > 2)
            {
                ////ignore last  two bytes(CkSum and CR)+1
                i = 2;
            }

            for (int j = 0; j < byteArray.Length - i; j++)
            {
                returnValue += ((char)byteArray[j]).ToString();
            }

            return returnValue;
        }
        /// <summary>
        /// Converts int to hex value
        /// </summary>
        /// <param name="intValue">int value</param>
        /// <returns>Converted hex</returns>
        internal static string ConvertIntToHex(int intValue)
        {
            string returnValue = string.Empty;
            // The bytes come out in the machine's byte order, which is little-endian on x86, so 1
            // gives "01000000".
            byte[] bytes = BitConverter.GetBytes(intValue);

            for (int i = 0; i <= bytes.GetUpperBound(0); i++)
            {
                string strByte = IntToHex(bytes[i]);
                // A single-digit byte is padded with a zero so that each byte is always two hex
                // chars.
                if (strByte.Length == 1)
                {
                    returnValue += "0";
                }

                returnValue += strByte;
            }
            return returnValue;
        }
        /// <summary>
        /// Converts float to hex value
        /// </summary>
        /// <param name="value">float value</param>
        /// <returns>Converted hex</returns>
        internal static string ConvertDoubleToHex(float value)
        {
            var returnValue = string.Empty;
            // Gives the four IEEE-754 float bytes in machine order, so 1.0f gives "0000803F" on
            // little-endian.
            var bytes = BitConverter.GetBytes(value);
            for (var i = 0; i <= bytes.GetUpperBound(0); i++)
            {
                var strByte = IntToHex(bytes[i]);
                if (strByte.Length == 1)
                {
                    returnValue += "0";
                }
                returnValue += strByte;
            }
            return returnValue;
        }

        /// <summary>
        /// Convert Hex string to ASCII string
        /// </summary>
        /// <param name="hexValue">Input string containg HEX</param>
        /// <returns>Output ASCII string</returns>
        internal static string HexAsciiConvert(string hexValue)
        {
            StringBuilder asciiString = new StringBuilder();
            // Reads pairs of hex digits, and an odd last char is ignored. Example: "4142" gives
            // "AB". Invalid hex throws.
            for (int i = 0; i <= (hexValue.Length - 2); i += 2)
            {
                asciiString.Append(
                                    Convert.ToString(
                                                    Convert.ToChar(
                                                                  Int32.Parse(
                                                                              hexValue.Substring(i, 2),
                                                                              global::System.Globalization.NumberStyles.HexNumber))));
            }

            return asciiString.ToString();
        }

        /// <summary>
        /// Converts int to hex
        /// </summary>
        /// <param name="number">int value</param>
        /// <returns>Converted hex string</returns>
        private static string IntToHex(int number)
        {
            string returnValue;
            returnValue = String.Format("{0:x}", number).ToUpper();
            return returnValue;
        }

        /// <summary>
        /// This function Replace a decimal point with other value based on the OS culture.
        /// </summary>
        /// <param name="strValue">string to replace</param>
        /// <returns>Replaced decimal point string</returns>
        internal static string ReplaceDecimalPoint(string strValue)
        {
            var result = strValue;
            var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            // Only the first separator kind found is swapped, with '.' checked before ','. Null or
            // empty input is returned as it is.
            if (!string.IsNullOrEmpty(strValue))
            {
                if (strValue.Contains(".") && decimalSeparator != ".")
                {
                    result = strValue.Replace(".", decimalSeparator);
                }
                else if (strValue.Contains(",") && decimalSeparator != ",")
                {
                    result = strValue.Replace(",", decimalSeparator);
                }
            }

            return result;
        }

        internal static IEnumerable<object> PtrToStructureArray(IntPtr pointer, Type structureType, int length)
        {
            var list = new object[length];
            for (var i = 0; i < length; i++)
            {
                list[i] = Marshal.PtrToStructure(pointer, structureType);
                // Each pointer step is the managed size of the struct.
                pointer = new IntPtr(pointer.ToInt64() + Marshal.SizeOf(list[i]));
            }
            return list;
        }
        internal static byte[] DccBytesReceivedFormat(long bytesReceived)
        {
            var array = new byte[4];
            // Keeps the low four bytes of the long in machine order, so higher bits are dropped.
            Array.Copy(BitConverter.GetBytes(bytesReceived), 0, array, 0, 4);
            return array;
        }

        #endregion
    }
}
