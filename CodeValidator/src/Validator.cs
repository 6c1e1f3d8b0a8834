/*
 * Decodes and checks two kinds of code and tracks trial periods in the Windows registry.
 * ValidateCode checks a 29-byte code against a hex checksum and reorders its characters by a
 * format digit. It then matches part of the result against a value hashed from the domain and
 * server names, and decodes product, device and day-offset fields into a FullCodeDetails.
 * ValidateSerialCode checks a 32-character letter serial by three check letters and reads a
 * product code and device count from it. GetDemoDate and DemoDate store a first-use time in a
 * registry string and derive an end date or the days left from it.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace CodeValidator
{
    public class Validator
    {
        
        /// <summary>
        /// Reports every outcome through ReturnCode rather than by throwing. The whole body runs
        /// inside one try whose catch sets 3, so a null array or an unparsable hex field also
        /// yields 3.
        /// </summary>
        public static FullCodeDetails ValidateCode(byte[] iCurrentDomain, byte[] iCurrentServer, byte[] iCheckCode)
        {
           FullCodeDetails codeDetails = new FullCodeDetails();
           codeDetails.ReturnCode = 0;

           try
           {
            int i, j;

            int z, q;
            string thisChr = null, tempStr, str0, str1, element;
            string str4 = null;
            int runningValue = 0;
            int iVal1;
            int iyVal;
            int formatIndex;

            // str6 holds the first 26 code characters, one per slot, and str5 holds them after the
            // format-specific reordering. Only slots 0–25 of str6 and 0–21 of str5 are used.
            string[] str5 = new string[30];
            string[] str6 = new string[30];

            int checkCode = 0;

            // Each byte is decoded on its own, so a code made of ASCII letters and digits maps one
            // byte to one character.
            UTF7Encoding text = new UTF7Encoding();

           codeDetails.ProductCode = 0;
           codeDetails.MaintPeriod = 0;
           codeDetails.ExpiryPeriod = 0;
           codeDetails.DateIssued = DateTime.MinValue;
           codeDetails.MaintExpiry = DateTime.MinValue;
           codeDetails.ExpiryDate = DateTime.MinValue;

        // Check Parameter lengths
        if (iCurrentDomain.Length < 1)
           {
              codeDetails.ReturnCode = 5;
              return codeDetails;
           }
        if (iCurrentServer.Length < 1)
           {
              codeDetails.ReturnCode = 6;
              return codeDetails;
           }
        // The code is 26 characters followed by a three-character hex checksum, which is checked
        // below.
        if (iCheckCode.Length != 29)
           {
              codeDetails.ReturnCode = 4;
              return codeDetails;
           }

        q = 0;
        // Sums the hex value of each of the first 26 characters. The empty catch makes any non-hex
        // character count as zero, so other characters do not stop the sum.
        for (q = 0; q < 26; q++)
        {
            str6[q] = text.GetString(iCheckCode, q, 1);
            try
            {
                checkCode += int.Parse(str6[q], System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception)
            {
            }
        }

        // The sum is at most 26 × 15 = 390 (186 in hex), so three digits always suffice. For
        // example, a sum of 42 is 2A and compares as 02A against the last three characters, which
        // are upper-cased so lower-case hex also matches.
        tempStr = checkCode.ToString("X").ToUpper();
        if (tempStr.Length < 3)
        {
            tempStr = tempStr.PadLeft(3, '0');
        }

        if (text.GetString(iCheckCode, 26, 3).ToUpper() != tempStr)
        {
           codeDetails.ReturnCode = 1;
           return codeDetails;
        }


        // The domain and server names are joined and repeated, then cut to exactly 42 characters;
        // for example, domain AB and server C give ABC fourteen times. Both arrays are non-empty
        // by the checks above, so the loop ends.
        element = text.GetString(iCurrentDomain) + text.GetString(iCurrentServer);
        tempStr = element;

        while (tempStr.Length < 42)
        {
            tempStr = tempStr + element;
        }
        element = tempStr.Substring(0, 42);
        i = 0;

        for (j = 0; j < 42; j++)
        {
            thisChr = element.Substring(j, 1);
            tempStr = thisChr.ToUpper();
            str4 = tempStr;

            // Finds the character's code in 0–254 with a culture-aware comparison and keeps the
            // last q that matches. runningValue is not reset per character, so a character with no
            // match adds the previous character's value again (0 before any match).
            for (q = 0; q < 255; q++)
            {
                if (string.Compare(str4, System.Convert.ToChar(q).ToString()) == 0)
                {
                    runningValue = q * 60177;
                }
            }

            // Upper-case A is 65, adding 65 × 60177 = 3,911,505. The largest possible total, 42 ×
            // 254 × 60177 = 641,968,236, still fits in an int.
            i += runningValue;
        }

        // The code format is held in the twentieth character
        formatIndex = int.Parse(str6[19], System.Globalization.NumberStyles.HexNumber);
        // Each format digit 0–12 scatters the same 21 characters into str5 slots 0–12 and 14–21;
        // str6 positions 5, 11, 17, 19 and 23 are never copied. A digit of 13–15 matches no case
        // and leaves str5 empty, so the parses below throw and the result is 3. A non-hex
        // character at position 19 throws during the parse above it, with the same result.
        switch (formatIndex)
        {
            case 0:          
                str5[0] = str6[0];
                str5[10] = str6[1];
                str5[4] = str6[2];
                str5[2] = str6[3];
                str5[6] = str6[4];
                str5[8] = str6[6];
                str5[14] = str6[7];
                str5[12] = str6[8];
                str5[11] = str6[9];
                str5[7] = str6[10];
                str5[3] = str6[12];
                str5[9] = str6[13];
                str5[5] = str6[14];
                str5[1] = str6[15];
                str5[15] = str6[16];
                str5[17] = str6[18];
                str5[19] = str6[20];
                str5[21] = str6[21];
                str5[20] = str6[22];
                str5[18] = str6[24];
                str5[16] = str6[25];
                break;

            case 1:
                str5[16] = str6[0];
                str5[3] = str6[1];
                str5[6] = str6[2];
                str5[8] = str6[3];
                str5[0] = str6[4];
                str5[21] = str6[6];
                str5[4] = str6[7];
                str5[20] = str6[8];
                str5[14] = str6[9];
                str5[2] = str6[10];
                str5[17] = str6[12];
                str5[15] = str6[13];
                str5[18] = str6[14];
                str5[1] = str6[15];
                str5[19] = str6[16];
                str5[5] = str6[18];
                str5[7] = str6[20];
                str5[9] = str6[21];
                str5[11] = str6[22];
                str5[12] = str6[24];
                str5[10] = str6[25];
                break;

            case 2:
                str5[4] = str6[0];
                str5[10] = str6[1];
                str5[20] = str6[2];
                str5[7] = str6[3];
                str5[11] = str6[4];
                str5[16] = str6[6];
                str5[17] = str6[7];
                str5[21] = str6[8];
                str5[8] = str6[9];
                str5[2] = str6[10];
                str5[0] = str6[12];
                str5[15] = str6[13];
                str5[12] = str6[14];
                str5[3] = str6[15];
                str5[18] = str6[16];
                str5[19] = str6[18];
                str5[1] = str6[20];
                str5[5] = str6[21];
                str5[9] = str6[22];
                str5[14] = str6[24];
                str5[6] = str6[25];
                break;

            case 3:
                str5[0] = str6[0];
                str5[8] = str6[1];
                str5[10] = str6[2];
                str5[16] = str6[3];
                str5[14] = str6[4];
                str5[21] = str6[6];
                str5[1] = str6[7];
                str5[19] = str6[8];
                str5[2] = str6[9];
                str5[20] = str6[10];
                str5[3] = str6[12];
                str5[12] = str6[13];
                str5[18] = str6[14];
                str5[7] = str6[15];
                str5[4] = str6[16];
                str5[15] = str6[18];
                str5[17] = str6[20];
                str5[6] = str6[21];
                str5[9] = str6[22];
                str5[11] = str6[24];
                str5[5] = str6[25];
                break;

            case 4:
                str5[20] = str6[0];
                str5[5] = str6[1];
                str5[8] = str6[2];
                str5[17] = str6[3];
                str5[1] = str6[4];
                str5[0] = str6[6];
                str5[6] = str6[7];
                str5[19] = str6[8];
                str5[15] = str6[9];
                str5[7] = str6[10];
                str5[2] = str6[12];
                str5[21] = str6[13];
                str5[14] = str6[14];
                str5[18] = str6[15];
                str5[3] = str6[16];
                str5[16] = str6[18];
                str5[4] = str6[20];
                str5[9] = str6[21];
                str5[10] = str6[22];
                str5[12] = str6[24];
                str5[11] = str6[25];
                break;

            case 5:
                str5[0] = str6[0];
                str5[7] = str6[1];
                str5[9] = str6[2];
                str5[2] = str6[3];
                str5[16] = str6[4];
                str5[20] = str6[6];
                str5[3] = str6[7];
                str5[19] = str6[8];
                str5[21] = str6[9];
                str5[12] = str6[10];
                str5[1] = str6[12];
                str5[14] = str6[13];
                str5[11] = str6[14];
                str5[18] = str6[15];
                str5[8] = str6[16];
                str5[17] = str6[18];
                str5[4] = str6[20];
                str5[15] = str6[21];
                str5[5] = str6[22];
                str5[10] = str6[24];
                str5[6] = str6[25];
                break;

            case 6:
                str5[3] = str6[0];
                str5[10] = str6[1];
                str5[12] = str6[2];
                str5[7] = str6[3];
                str5[16] = str6[4];
                str5[19] = str6[6];
                str5[8] = str6[7];
                str5[17] = str6[8];
                str5[4] = str6[9];
                str5[5] = str6[10];
                str5[1] = str6[12];
                str5[15] = str6[13];
                str5[11] = str6[14];
                str5[21] = str6[15];
                str5[2] = str6[16];
                str5[20] = str6[18];
                str5[18] = str6[20];
                str5[6] = str6[21];
                str5[14] = str6[22];
                str5[9] = str6[24];
                str5[0] = str6[25];
                break;

            case 7:
                str5[1] = str6[0];
                str5[7] = str6[1];
                str5[11] = str6[2];
                str5[16] = str6[3];
                str5[21] = str6[4];
                str5[19] = str6[6];
                str5[5] = str6[7];
                str5[20] = str6[8];
                str5[18] = str6[9];
                str5[6] = str6[10];
                str5[0] = str6[12];
                str5[10] = str6[13];
                str5[17] = str6[14];
                str5[15] = str6[15];
                str5[9] = str6[16];
                str5[8] = str6[18];
                str5[14] = str6[20];
                str5[3] = str6[21];
                str5[12] = str6[22];
                str5[2] = str6[24];
                str5[4] = str6[25];
                break;

            case 8:
                str5[0] = str6[0];
                str5[4] = str6[1];
                str5[15] = str6[2];
                str5[11] = str6[3];
                str5[7] = str6[4];
                str5[16] = str6[6];
                str5[5] = str6[7];
                str5[19] = str6[8];
                str5[12] = str6[9];
                str5[8] = str6[10];
                str5[21] = str6[12];
                str5[3] = str6[13];
                str5[18] = str6[14];
                str5[14] = str6[15];
                str5[9] = str6[16];
                str5[6] = str6[18];
                str5[20] = str6[20];
                str5[2] = str6[21];
                str5[17] = str6[22];
                str5[1] = str6[24];
                str5[10] = str6[25];
                break;

            case 9:
                str5[21] = str6[0];
                str5[8] = str6[1];
                str5[16] = str6[2];
                str5[3] = str6[3];
                str5[9] = str6[4];
                str5[6] = str6[6];
                str5[7] = str6[7];
                str5[15] = str6[8];
                str5[18] = str6[9];
                str5[2] = str6[10];
                str5[11] = str6[12];
                str5[0] = str6[13];
                str5[19] = str6[14];
                str5[1] = str6[15];
                str5[10] = str6[16];
                str5[14] = str6[18];
                str5[4] = str6[20];
                str5[17] = str6[21];
                str5[12] = str6[22];
                str5[20] = str6[24];
                str5[5] = str6[25];
                break;

            case 10:
                str5[1] = str6[0];
                str5[11] = str6[1];
                str5[17] = str6[2];
                str5[12] = str6[3];
                str5[0] = str6[4];
                str5[20] = str6[6];
                str5[10] = str6[7];
                str5[8] = str6[8];
                str5[3] = str6[9];
                str5[9] = str6[10];
                str5[6] = str6[12];
                str5[2] = str6[13];
                str5[18] = str6[14];
                str5[15] = str6[15];
                str5[16] = str6[16];
                str5[21] = str6[18];
                str5[5] = str6[20];
                str5[14] = str6[21];
                str5[7] = str6[22];
                str5[19] = str6[24];
                str5[4] = str6[25];
                break;

            case 11:
                str5[6] = str6[0];
                str5[7] = str6[1];
                str5[16] = str6[2];
                str5[17] = str6[3];
                str5[8] = str6[4];
                str5[5] = str6[6];
                str5[15] = str6[7];
                str5[19] = str6[8];
                str5[4] = str6[9];
                str5[18] = str6[10];
                str5[9] = str6[12];
                str5[20] = str6[13];
                str5[2] = str6[14];
                str5[14] = str6[15];
                str5[10] = str6[16];
                str5[12] = str6[18];
                str5[21] = str6[20];
                str5[3] = str6[21];
                str5[11] = str6[22];
                str5[0] = str6[24];
                str5[1] = str6[25];
                break;

            case 12:
                str5[3] = str6[0];
                str5[17] = str6[1];
                str5[1] = str6[2];
                str5[18] = str6[3];
                str5[0] = str6[4];
                str5[8] = str6[6];
                str5[7] = str6[7];
                str5[6] = str6[8];
                str5[19] = str6[9];
                str5[16] = str6[10];
                str5[10] = str6[12];
                str5[21] = str6[13];
                str5[9] = str6[14];
                str5[20] = str6[15];
                str5[11] = str6[16];
                str5[2] = str6[18];
                str5[14] = str6[20];
                str5[4] = str6[21];
                str5[15] = str6[22];
                str5[12] = str6[24];
                str5[5] = str6[25];
                break;
        }

        // str5 slots 0–6, joined, form the seven-character hex string that must equal the hash i
        // computed above.
        str0 = "";

        // Create a verification (Encrypted Key) which we can check with:
        for (q = 0; q <= 6; q++)
        {
            str0 += str5[q];
        }

        // After reordering, slot 7 less 7 is the maintenance period and slots 8–9 less 35 are the
        // product code. For example, 2B in slots 8–9 is 43, giving product code 8. Slots 10–12
        // hold the issue day offset.
        iyVal = int.Parse(str5[7], System.Globalization.NumberStyles.HexNumber) - 7;
        j = int.Parse(str5[8] + str5[9], System.Globalization.NumberStyles.HexNumber) - 35;
        z = int.Parse(str5[10] + str5[11] + str5[12], System.Globalization.NumberStyles.HexNumber);
        // Slots 16–18 and 19–21 hold three hex digits each, so the maintenance and expiry offsets
        // reach at most 4095 days before the format subtraction.
        iVal1 = int.Parse(str5[16] + str5[17] + str5[18], System.Globalization.NumberStyles.HexNumber);
        // For example, 1F4 (500) with format digit 3 becomes 500 − 117 = 383 after the subtraction
        // below.
        q = int.Parse(str5[19] + str5[20] + str5[21], System.Globalization.NumberStyles.HexNumber);
        // Subtract encryption key again
        q -= 39 * formatIndex;
        // Slots 14–15 give the device count directly. Slot 13 is never filled and never read.
        codeDetails.NoDevices = int.Parse(str5[14] + str5[15], System.Globalization.NumberStyles.HexNumber);

        // i must print as exactly seven hex digits to equal str0, which holds only when i lies
        // from 0x1000000 to 0xFFFFFFF.
        str1 = i.ToString("X").ToUpper();

        // Success needs both the hash match and a product code of 1–250. Otherwise the result
        // carries 2 with its fields at their defaults, except NoDevices, which is already set.
        if (string.Compare(str1, str0.ToUpper()) == 0 && j > 0 && j < 251)
        {
            DateTime d_iDate = new DateTime(2008, 1, 1);
            // All three dates are day offsets from the same base date. ExpiryPeriod stores the
            // same offset as ExpiryDate, not a length measured from DateIssued.
            codeDetails.ProductCode = j;
            codeDetails.MaintPeriod = iyVal;
            codeDetails.DateIssued = d_iDate.AddDays(z);
            codeDetails.ExpiryPeriod = q;
            codeDetails.ExpiryDate = d_iDate.AddDays(q);
            codeDetails.MaintExpiry = d_iDate.AddDays(iVal1);
            return codeDetails;
        }
        else
        {
           codeDetails.ReturnCode = 2;
           return codeDetails;
        }
        }
        catch (Exception)
        {
            codeDetails.ReturnCode = 3;
            return codeDetails;
        }
    }

        /// <summary>
        /// Returns null for a serial that is not 32 characters or that fails the three check
        /// letters; a null serial throws, since nothing here catches. Only upper-case A–Z carry
        /// values (A = 0 to Z = 25). Any other character adds nothing to the letter sum and reads
        /// as 0 below.
        /// </summary>
        public static ShortCodeDetails ValidateSerialCode(String serialNumber)
        {
            // Place Holders:
            char[] charArray = new char[32];
            char[] newArray = new char[23];
            int[] numArray = new int[23];
            int length, noDevices, letters = 0, temphold, productCode;

            char[] stringArray = { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P','Q','R','S','T','U','V','W','X','Y','Z'};

            // Check Length
            length = serialNumber.Length;
            if (length != 32)
            {
                return null;
            }
            letters = 0;
            // letters sums the values of characters 0–28, so the check letters at 29–31 are left
            // out of their own sum.
            for (int i = 0; i < 29; i++)
            {
                length = 0;
                while (length < 26)
                {
                    if (serialNumber[i] == stringArray[length])
                    {
                        letters += length;
                        break;
                    }
                    length++;
                }
            }
            for (int i = 0; i < 32; i++)
            {
                charArray[i] = serialNumber[i];
            }
            // Copies 23 characters in six groups, skipping positions 0–3, 8, 13, 18, 23 and 28.
            // newArray slots 20–22 are the serial's last three characters.
            newArray[0] = charArray[4];
            newArray[1] = charArray[5];
            newArray[2] = charArray[6];
            newArray[3] = charArray[7];
            newArray[4] = charArray[9];
            newArray[5] = charArray[10];
            newArray[6] = charArray[11];
            newArray[7] = charArray[12];
            newArray[8] = charArray[14];
            newArray[9] = charArray[15];
            newArray[10] = charArray[16];
            newArray[11] = charArray[17];
            newArray[12] = charArray[19];
            newArray[13] = charArray[20];
            newArray[14] = charArray[21];
            newArray[15] = charArray[22];
            newArray[16] = charArray[24];
            newArray[17] = charArray[25];
            newArray[18] = charArray[26];
            newArray[19] = charArray[27];
            newArray[20] = charArray[29];
            newArray[21] = charArray[30];
            newArray[22] = charArray[31];
            for (int i = 0; i < 23; i++)
            {
                length = 0;
                while (length < 26)
                {
                    if (newArray[i] == stringArray[length])
                    {
                        numArray[i] = length;
                        break;
                    }
                    length++;
                }
            }
            // Check Integrity of code:
            if ((((letters + 237) % 26) != numArray[20]) || ((letters % 26) != numArray[21]) || (((letters + 19) % 26) != numArray[22]))
            {
                // With a letter sum of 100, the last three characters must be Z (337 mod 26 = 25),
                // W (100 mod 26 = 22) and P (119 mod 26 = 15).
                return null;
            }
            // Character 19 picks the layout of two base-16 digit pairs. Above 13 (O to Z), the
            // product code takes its high digit from character 6 and low from 11, and devices from
            // 7 and 14; otherwise they come from 12 and 15, and 17 and 4. Letters past P let a
            // digit exceed 15, so values reach 25 + 25 × 16 = 425; for example, H (7) high and I
            // (8) low give 120.
            temphold = numArray[12];
            if (temphold > 13)
            {
                productCode = numArray[6] + (numArray[2] * 16);
                noDevices = numArray[8] + (numArray[3] * 16);
            }
            else
            {
                productCode = numArray[9] + (numArray[7] * 16);
                noDevices = numArray[0] + (numArray[11] * 16);
            }
            ShortCodeDetails retVal = new ShortCodeDetails();
            retVal.ProductCode = productCode;
            retVal.NoDevices = noDevices;
            return retVal;
        }

        /// <summary>
        /// Returns the date limit days after the first recorded call for keyName under regRoot. The
        /// first call stores the current time as ticks plus a fixed shift and returns now plus
        /// limit. Any failure returns the current time instead, including an unknown root, a
        /// non-numeric stored value or ticks out of range.
        /// </summary>
        public static DateTime GetDemoDate(string keyName, string regRoot, int limit)
        {
            // Get stored value from Registry
            long baseTime = 0;
            long li_retVal;
            DateTime baseDate;
            try
            {
                object keyTime = Registry.GetValue(regRoot, keyName, null);
                // A missing value is created as 0 and read back, so it takes the first-use branch
                // below exactly like a stored 0.
                if (keyTime == null)
                {
                    Registry.SetValue(regRoot, keyName, "0", RegistryValueKind.String);
                    keyTime = Registry.GetValue(regRoot, keyName, null);
                }
                baseTime = long.Parse(keyTime.ToString());
                if (baseTime == 0)
                {
                    baseTime = DateTime.Now.Ticks;
                    li_retVal = baseTime + 37651; // Add shift to allow for recognition of blank value.
                    Registry.SetValue(regRoot, keyName, li_retVal.ToString(), RegistryValueKind.String);
                    DateTime notUsed = DateTime.Now;
                    return notUsed.AddDays(limit);
                }
                // A stored value below the shift, such as 100, gives negative ticks. The DateTime
                // constructor then throws, and the method returns now.
                baseTime = baseTime - 37651; // Remove shift if used.
                baseDate = new DateTime(baseTime);
                return baseDate.AddDays(limit);
            }
            catch (Exception)
            {
            }
            // If Registry retrieval error, return today's date:
            return DateTime.Now;
        }

        /// <summary>
        /// Returns the whole days left of a trial lasting limit days, using the value named
        /// productInitials + Value + Product (for example, ABValue7 for initials AB and product 7).
        /// The first call records the current time and returns the full limit. Any registry or
        /// parse failure returns -1.
        /// </summary>
        public static Int32 DemoDate(Int32 Product, string regRoot, string productInitials, Int32 limit)
        {
            // Get stored value from Registry
            long baseTime = 0;
            long li_retVal;
            Int32 allowTime;
            try
            {
                string keyName = productInitials + "Value" + Product;
                object keyTime = Registry.GetValue(regRoot, keyName, null);
                if (keyTime == null)
                {
                    Registry.SetValue(regRoot, keyName, "0", RegistryValueKind.String);
                    keyTime = Registry.GetValue(regRoot, keyName, null);
                }
                baseTime = long.Parse(keyTime.ToString());
                if (baseTime == 0)
                {
                    // No Value:
                    baseTime = DateTime.Now.Ticks;
                    li_retVal = baseTime + 37651; // Add shift to allow for recognition of blank value.
                    Registry.SetValue(regRoot, keyName, li_retVal.ToString(), RegistryValueKind.String);
                    return limit;
                }
                baseTime = baseTime - 37651; // Remove shift if used.
                var baseDate = new DateTime(baseTime);
                // TimeSpan.Days truncates, so with limit 30 and a start 10.5 days ago this gives
                // 30 − 10 = 20.
                var days = DateTime.Now.Subtract(baseDate);
                allowTime = limit - days.Days;
                // A start in the future makes days negative and pushes allowTime above limit. That
                // case and a used-up trial both give 0.
                if (allowTime < 0 || allowTime > limit)
                    allowTime = 0;
                return allowTime;
            }
            catch (Exception)
            {
            }
            // If Registry key retrieval error:
            return -1;
        }
    }
}
