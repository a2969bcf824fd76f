using System;

namespace LanraVik
{
    public class StringLogicalComparer
    {
        public static int Compare(string s1, string s2)
        {
            //special case s1 == s2
            if (s1 == null && s2 == null)
                return 0;
            else if (s1 == null)
                return -1;
            else if (s2 == null)
                return 1;
            else if (s1.Equals(String.Empty) && s2.Equals(String.Empty))
                return 0;
            else if (s1.Equals(String.Empty))
                return -1;
            else if (s2.Equals(String.Empty))
                return 1;

            bool isDigit1 = Char.IsLetterOrDigit(s1, 0);
            bool isDigit2 = Char.IsLetterOrDigit(s2, 0);
            // if a "letterordigit" and a special character then the "letterordigit" is greater
            if (isDigit1 && !isDigit2)
                return 1;
            // if a "letterordigit" and a special character then the "letterordigit" is greater
            if (!isDigit1 && isDigit2)
                return -1;


            int i1 = 0, i2 = 0;                 // current character index in s1 and s2
            int result = 0;                     // temp store for return code from funtion
            while(true)
            {

                // if both number sequence are digits compare sequences
                isDigit1 = Char.IsDigit(s1, i1);
                isDigit2 = Char.IsDigit(s2, i2);
                if (!isDigit1 && !isDigit2)
                {
                    bool isLetter1 = Char.IsLetter(s1, i1);
                    bool isLetter2 = Char.IsLetter(s2, i2);
                    // if both strings contain a letter or both a special character
                    // do direct comparison
                    if ((isLetter1 && isLetter2) || (!isLetter1 && !isLetter2))
                    {
                        if (isLetter1 && isLetter2)
                        {
                            // make sure we do a case insensitive comparison
                            result = Char.ToLower(s1[i1]).CompareTo(Char.ToLower(s2[i2]));
                        }
                        else
                        {
                            result = s1[i1].CompareTo(s2[i2]);
                        }
                        if (result != 0)
                        {
                            return result;
                        }
                    }        // if a "letter" and a special character then the letter is greater
                    else if(isLetter1 && !isLetter2)
                        return 1;
                    else if(!isLetter1 && isLetter2)
                        return -1;
                }
                else
                {
                    // if both number sequence are digits compare sequences as 'numbers', i.e. 12 > 3
                    if (isDigit1 && isDigit2)
                    {
                        result = CompareNum(s1, ref i1, s2, ref i2);
                        if (result != 0)
                            return result;
                    } // if only one of them contains a number, that one is smaller
                    else if (isDigit1)
                        return -1;
                    else if (isDigit2)
                        return 1;
                }

                // advance to next character
                i1++;
                i2++;

                // if end of both strings reached end loop
                if ((i1 >= s1.Length) && (i2 >= s2.Length))
                {
                    return 0;
                }
                else if (i1 >= s1.Length)
                {
                    return -1;
                }
                else if (i2 >= s2.Length)
                {
                    return 1;
                }
            }

        }


        private static int CompareNum(string s1, ref int i1, string s2, ref int i2) {
            int nzStart1 = i1, nzStart2 = i2;			// nzStart - start of number sequence
            int end1 = i1, end2 = i2;					// end - end of number sequence
    
            ScanNumEnd(s1, i1, ref end1, ref nzStart1);
            ScanNumEnd(s2, i2, ref end2, ref nzStart2);
            int start1 = i1;										// ...save start for return value = end1-start1
            i1 = end1 - 1;											// ...restore original values
            int start2 = i2;										// ...save start for return value = end2-start2
            i2 = end2 - 1;											// ...restore original values
    
            int nzLength1 = end1 - nzStart1, nzLength2 = end2 - nzStart2;
    
            int result;
            // compare number length
            if (nzLength1 < nzLength2)
                return -1;
            else if (nzLength1 > nzLength2)
                return 1;
            else {
                    // compare number sequence of identical length
                    // (take care: identical length != identical value)
                    for (; nzStart1 <= i1; nzStart1++, nzStart2++)
                        if (0 != (result = s1[nzStart1].CompareTo(s2[nzStart2])))
                            return result;

                    // if equal before zero stripping
                    // compare length of leading zeros sequences
                    int lz1 = end1 - start1, lz2 = end2 - start2;
                    if (lz1 == lz2)
                        return 0;
                    // pos of first nz digit is 0 therefore more zeros
                    else if (lz1 > lz2)
                        return -1;
                    else
                        return 1;
                }
        }	// CompareNum(...)

        private static void ScanNumEnd(string s, int start, ref int end, ref int nzStart) {
		    nzStart = start;
		    end = start;
		    bool countNZ = true;
		    while(Char.IsDigit(s, end)) {
			    if (countNZ && s[end].Equals('0')){
				    nzStart++;
			    }
			    else
				    countNZ = false;

			    end++;
			    if (end >= s.Length)
				    break;
		    }
        }	// ScanNumEnd(...)
    }
}
