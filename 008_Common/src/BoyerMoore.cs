/*
 * Finds the first occurrence of a byte pattern in a byte array with Boyer-Moore. Each Match call
 * rebuilds the bad-byte table last and the good-suffix table match (derived from suffix), then
 * compares right to left from StartOffset. On a mismatch it jumps by the larger shift either table
 * allows. It returns the text index where the match starts, or -1.
 */
using System;

namespace Common
{
   public class BoyerMoore
   {
      public int StartOffset;
      /// <summary>
      /// 0 means no limit; otherwise the last byte of a match must lie before StartOffset +
      /// MaxLength.
      /// </summary>
      public int MaxLength;

      private byte[] text;
      private byte[] pattern;
      private int[] last = new int[ALPHABET_SIZE];
      private int[] match;
      private int[] suffix;
      public byte[] Pattern
      {
         set
         {
            pattern = value;
            match = new int[pattern.Length];
            suffix = new int[pattern.Length];
         }
      }
      private static readonly int ALPHABET_SIZE = 0x100;

      public BoyerMoore(byte[] pattern, byte[] text, int startOffset, int maxLength)
      {
         this.text = text;
         this.pattern = pattern;
         StartOffset = startOffset;
         MaxLength = maxLength;
         Pattern = pattern;
      }

      public int Match()
      {
         ComputeLast();
         ComputeMatch();
         // i is the text byte under the pattern's last byte. Example: "ab" in "xab" from 0: i=1
         // holds 'a', which mismatches 'b'; last['a']=0 and match[1]=1, so i becomes 2, both bytes
         // then match leftward, and 1 is returned.
         int i = pattern.Length - 1 + StartOffset;
         int j = pattern.Length - 1;
         while (i < text.Length && (MaxLength == 0 || i < StartOffset + MaxLength))
         {
            if (pattern[j] == text[i])
            {
               if (j == 0) return i;
               j--;
               i--;
            }
            else
            {
               i += pattern.Length - j - 1 + Math.Max(j - last[text[i]], match[j]);
               j = pattern.Length - 1;
            }
         }
         return -1;
      }

      private void ComputeLast()
      {
         for (int i = 0; i < last.Length; i++)
            last[i] = -1;
         for (int j = pattern.Length - 1; j >= 0; j--)
            if (last[pattern[j]] < 0)
               last[pattern[j]] = j;
      }

      // match[j] = min. shift to avoid mismatch between pattern and text given next align with j in text
      private void ComputeMatch()
      {
         for (int j = 0; j < match.Length; j++)
            match[j] = match.Length;

         ComputeSuffix();

         for (int j = 0; j < match.Length - 1; j++)
         {
            int newMatchIndex = suffix[j + 1] - 1;
            if (suffix[j] > newMatchIndex)
               match[newMatchIndex] = newMatchIndex - j;
            else
               match[newMatchIndex] = Math.Min(newMatchIndex - j + match[j], match[newMatchIndex]);
         }

         int end = suffix[0];
         if (end < pattern.Length)
         {
            for (int i = end - 1; i >= 0; i--)
            {
               if (end < match[i])
                  match[i] = end;
            }

            for (int next = end, first = suffix[end]; first < pattern.Length; first = suffix[first])
            {
               for (int i = next; i < first; i++)
                  if (match[i] > first)
                     match[i] = first;
               next = first;
            }
         }
      }

      private void ComputeSuffix()
      {
         // suffix[i] is the start of the longest proper suffix of pattern[i..] that is also its
         // prefix, or the pattern length if there is none; e.g. "aa" gives [1, 2].
         suffix[suffix.Length - 1] = suffix.Length;
         int first = suffix.Length - 1;
         for (int i = suffix.Length - 2; i >= 0; i--)
         {
            while (first < suffix.Length - 1 && !pattern[first].Equals(pattern[i]))
               first = suffix[first + 1] - 1;
            if (pattern[first] == pattern[i])
               first--;
            suffix[i] = first + 1;
         }
      }
   }
}
