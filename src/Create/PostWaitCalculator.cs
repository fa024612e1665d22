/*
 * Finds a time literal such as 10 ms at or after a start index and replaces it with the matching
 * cycle count at a fixed 12 MHz clock. It then reports through startIndexOut where the next
 * standalone digit run begins, or -1 when there is nothing left to continue from.
 */
using System;

namespace MelroFen.Create;

internal class PostWaitCalculator
{
    public string ConvertWait(string content, int startIndex, out int startIndexOut)
    {
        startIndexOut = -1;
        
        var waitStart = startIndex;
        // Skips non-word characters to reach the first digit of the number.
        while (waitStart < content.Length && !char.IsLetterOrDigit(content[waitStart]) && content[waitStart] != '_')
            waitStart++;
        
        var waitIndex = waitStart;
        while (waitIndex < content.Length && char.IsDigit(content[waitIndex]))
            waitIndex++;
        
        var digitEnd = waitIndex;
        
        // The text is returned unchanged, with startIndexOut at -1, when no digits are found or
        // the digits run to the end of the text.
        if (waitIndex == content.Length || waitIndex == waitStart)
            return content;
        
        while(waitIndex < content.Length && char.IsWhiteSpace(content[waitIndex]))
            waitIndex++;

        if (waitIndex == content.Length)
            return content;

        // The unit prefix picks the divisor 10^(3·factor): no prefix means seconds (factor 0), m
        // gives 1, u gives 2 and n gives 3.
        var mulFactor = 0;
        
        if (content[waitIndex] == 'm')
        {
            mulFactor = 1;
            waitIndex++;
        } else if (content[waitIndex] == 'u')
        {
            mulFactor = 2;
            waitIndex++;
        }else if (content[waitIndex] == 'n')
        {
            mulFactor = 3;
            waitIndex++;
        }

        // A unit must end in s directly after the optional prefix, otherwise nothing is converted.
        if (content.Length == waitIndex || content[waitIndex] != 's')
            return content;

        var clockSpeed = 12e6;

        if (!Double.TryParse(content.Substring(waitStart, digitEnd - waitStart), out var number))
            number = 0;
        
        if (number > 0)
            number /= Math.Pow(10, mulFactor * 3);
        
        // Replacement happens only for a positive number whose s ends the text or is followed by a
        // non-word character, so 5 msec is left alone. Example: wait 10 ms; gives 10/1e3·12e6 =
        // 120000, so the text becomes wait 120000;.
        if(number > 0 && clockSpeed > -1 && (content.Length == waitIndex + 1 || (!Char.IsLetterOrDigit(content[waitIndex + 1]) && content[waitIndex + 1] != '_')))
        {
            double cycleCount = clockSpeed * number;
            // The removed span runs from the first digit through the s, including the spaces
            // between them.
            content = content.Remove(waitStart, waitIndex - waitStart + 1);
            content = content.Insert(waitStart, Math.Round(cycleCount).ToString());
            // The next search starts right after the inserted count and becomes -1 when that is
            // the end of the text.
            startIndexOut = waitStart + Math.Round(cycleCount).ToString().Length;
            
            if(startIndexOut >= content.Length)
                startIndexOut = -1;
        }
        else
            startIndexOut = waitIndex + 1;
        
        //Search for next wait statement
        if (startIndexOut > -1)
        {
            // Each round skips the current digit run and then the non-digits up to the next digit.
            // The loop repeats while that digit follows a letter, digit or underscore, so digits
            // inside names such as x2 are passed over.
            do
            {
                while (startIndexOut < content.Length && char.IsDigit(content[startIndexOut]))
                    startIndexOut++;
                while (startIndexOut < content.Length && !char.IsDigit(content[startIndexOut]))
                    startIndexOut++;
            }
            while (startIndexOut > 0 && startIndexOut < content.Length && (char.IsLetterOrDigit(content[startIndexOut - 1]) || content[startIndexOut - 1] == '_'));
        }
        
        return content;
    }
}
