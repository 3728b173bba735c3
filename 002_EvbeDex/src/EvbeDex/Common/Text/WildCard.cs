/*
 * Matches text against wildcard patterns without regard to case, where '*' stands for any run of
 * characters and '?' for exactly one. A WildCard instance normalizes its pattern once, when
 * Pattern is set, and caches it as pieces. Match then lowers the text into a field and picks a
 * path: an in-order substring scan when the pattern has no '?', or a recursive token walk when it
 * does. The walk reads the cached text and a call counter held in fields, so these are shared
 * state between calls on one instance. SimpleWildCardMatch is a separate static routine that
 * splits on '*' only.
 */
using System;
using System.Linq;

namespace EvbeDex.Common.Text
{
    public class WildCard
    {
        #region Variables

        private string pattern = "";
        /// <summary>
        /// Holds the literal pieces between stars for a star-only pattern, or the "*", "?" and
        /// literal-run tokens when the pattern contains '?'.
        /// </summary>
        private string[] patternSplit = new string[0];
        private string searchStr = "";
        /// <summary>
        /// True when the pattern has no '?'; Match then uses StarOnlyMatch instead of the recursive
        /// walk.
        /// </summary>
        private bool starsOnly;
        /// <summary>
        /// Counts recursive Match calls since the last public Match call, which resets it before
        /// each walk.
        /// </summary>
        private int recursionCounter = 0;

        #endregion

        #region Public Properties and Accessors

        public string Pattern
        {
            set
            {
                // Lowering here pairs with lowering the text in Match, so comparisons ignore case.
                pattern = value.Trim().ToLowerInvariant();

                // Each pass shortens runs of stars, so "a***b" becomes "a**b" and then "a*b".
                while (pattern.IndexOf("**") != -1)
                {
                    pattern = pattern.Replace("**", "*");
                }

                starsOnly = pattern.IndexOf("?") == -1;
                if (!starsOnly)
                {
                    patternSplit = SplitPattern(pattern);
                }
                else
                {
                    // Splitting "*ab*c" gives ["", "ab", "c"]; an empty piece is found at the
                    // current offset, so it consumes nothing.
                    patternSplit = pattern.Split('*');
                }
            }
            get
            {
                return pattern;
            }
        }

        #endregion

        #region Construction and Initialization

        public WildCard(string pattern)
        {
            Pattern = pattern;
        }

        #endregion

        #region Public Functions

        public bool Match(ref string searchStr)
        {
            // The recursive walk reads the lowered text from this field rather than from a
            // parameter.
            this.searchStr = searchStr.ToLowerInvariant();
            if (!starsOnly)
            {
                recursionCounter = 0;
                return Match(0, 0, true);
            }
            else
            {
                return StarOnlyMatch(ref this.searchStr);
            }
        }

        #endregion

        #region Non-Public Functions

        /// <summary>
        /// Each piece must occur at or after the end of the previous one, and nothing ties the
        /// first piece to the start or the last to the end. For pieces ["a","c"] against "xaybcz",
        /// "a" is found at 1, so the scan continues from 2, and "c" is found at 4, which gives
        /// true.
        /// </summary>
        private bool StarOnlyMatch(ref string searchStr)
        {
            int lastIndex = 0;
            int curIndex = 0;

            for (int i = 0; i < patternSplit.Length; i++)
            {
                curIndex = searchStr.IndexOf(patternSplit[i], lastIndex);
                if (curIndex == -1)
                {
                    return false;
                }
                
                lastIndex = curIndex + patternSplit[i].Length;
            }
            
            return true;
        }

        /// <summary>
        /// searchIndex is the position in the text and patternIndex the position in patternSplit.
        /// star tells whether a preceding '*' lets the next literal occur anywhere ahead, rather
        /// than exactly at searchIndex.
        /// </summary>
        private bool Match(int searchIndex, int patternIndex, bool star)
        {
            // Once more than 100 calls have been made in one walk, every further call returns
            // false, whatever the input.
            if (++recursionCounter > 100)
            {
                return false;
            }

            int tmpIndex = 0;

            // All tokens consumed means success, even if text remains after searchIndex.
            if (patternIndex >= patternSplit.Length)
            {
                return true;
            }
            
            if (searchIndex >= searchStr.Length && patternSplit[patternIndex] != "*")
            {
                return false;
            }
            
            if (patternSplit[patternIndex].Length == 1 && patternSplit[patternIndex] == "*")
            {
                if (searchIndex <= searchStr.Length)
                {
                    return Match(searchIndex, patternIndex + 1, true);
                }
            }
            else if (patternSplit[patternIndex].Length == 1 && patternSplit[patternIndex] == "?")
            {
                if (searchIndex < searchStr.Length)
                {
                    // A '?' consumes one character and passes the star flag on unchanged, so in
                    // "*?c" the "c" may still float.
                    return Match(searchIndex + 1, patternIndex + 1, star);
                }
            }
            else
            {
                if (!star)
                {
                    // Without a preceding star the literal must begin exactly at searchIndex.
                    return searchStr.Substring(searchIndex).StartsWith(patternSplit[patternIndex]) && Match(searchIndex + patternSplit[patternIndex].Length, patternIndex + 1, false);
                }
                else
                {
                    // Every occurrence is tried in turn. For tokens ["a","?","c"] against "xabc",
                    // the walk starts with star true, finds "a" at 1, lets '?' take "b", then
                    // finds "c" at 3 and runs out of tokens, which gives true.
                    tmpIndex = searchStr.IndexOf(patternSplit[patternIndex], searchIndex);
                    while (tmpIndex != -1)
                    {
                        if (Match(tmpIndex + patternSplit[patternIndex].Length, patternIndex + 1, false))
                        {
                            return true;
                        }
                        
                        try
                        {
                            tmpIndex = searchStr.IndexOf(patternSplit[patternIndex], tmpIndex + patternSplit[patternIndex].Length);
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Cuts the pattern into literal runs and single-character "*" and "?" tokens, so "ab*?c"
        /// becomes ["ab","*","?","c"].
        /// </summary>
        private string[] SplitPattern(string pattern)
        {
            string tmp = "";
            System.Collections.ArrayList splitPattern = new System.Collections.ArrayList();

            for (int i = 0; i < pattern.Length; i++)
            {
                switch (pattern[i])
                {
                    case '*':
                        if (tmp.Length > 0)
                        {
                            splitPattern.Add(tmp);
                            tmp = "";
                        }
                        
                        splitPattern.Add("*");
                        break;
                    case '?':
                        if (tmp.Length > 0)
                        {
                            splitPattern.Add(tmp);
                            tmp = "";
                        }
                        
                        splitPattern.Add("?");
                        break;
                    default:
                        tmp += pattern[i];
                        break;
                }
            }

            if (tmp.Length > 0)
            {
                splitPattern.Add(tmp);
            }

            return (string[])splitPattern.ToArray(typeof(string));
        }

        #endregion

        #region Static Functions

        /// <summary>
        /// Because index starts at 0 and each piece must sit exactly at index, the first piece is
        /// tied to the start of the text.
        /// </summary>
        public static bool SimpleWildCardMatch(string searchString, string searchText)
        {
            string match;
            int index = 0;
            string[] searches = searchString.ToLowerInvariant().Split('*');
            string searchTextLower = searchText.ToLowerInvariant();

            for (int i = 0; i < searches.Length; i++)
            {
                match = searches[i];
                string next = (searches.Length == i + 1 ? "" : searches[i + 1]);

                int position = searchTextLower.IndexOfWithQuestionMark(match, index);
                if (position != index)
                {
                    //Our match string didn't appear right after the previous one - don't match
                    return false;
                }

                // The following piece is searched right after this one (the pattern's last piece
                // at the end of the text), and index moves to its start. For "a*c" against "abc":
                // "a" is at 0 and "c" at 2, so index is 2; then "c" is at 2 and "" at 3, so index
                // is 3, which equals the length and gives true.
                int nextPos = searchTextLower.IndexOfWithQuestionMark(next, i + 2 == searches.Length ? Math.Max(position + match.Length, searchTextLower.Length - next.Length) : position + match.Length);
                if (nextPos == -1)
                {
                    //We didn't find the next match string - don't match
                    return false;
                }
                index = nextPos;

                //If the previous match was empty and it's the last one return true
                if (match == "" && i == searches.Length - 1)
                {
                    return true;
                }
            }

            // The loop ends without an early true only when every piece has been placed, and the
            // last found position must then reach the end of the text.
            return (index == searchText.Length);
        }
        #endregion
    }
}
