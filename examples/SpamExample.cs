/*
 * Reads every .cf file directly in the given folder as one rule set and loads it into CommandCache
 * before the processor runs. It then prints the sum of the rounded scores of the rules the message
 * hits, followed by the lines from GetFailedTestList.
 */
using System;
using System.IO;
using EvbeDex.Spam.SpamAssassin;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace Examples
{
    /// <summary>Scores a message file against a folder of SpamAssassin rule files.</summary>
    public static class SpamExample
    {
        public static void Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Examples.exe spam <rule folder> <message file>");
                return;
            }
            RuleSet rules = new RuleReader().GetRules(Directory.GetFiles(args[0], "*.cf"));
            CommandCache.LoadFromRuleSet(rules);
            RuleProcessor processor = new RuleProcessor();
            MessageContext message = new MessageContext(args[1]);
            var results = processor.GetTestResults(message);
            double score = 0;
            foreach (var hit in results)
                score += hit.Key.RoundedScore;
            // The threshold is only printed; the score is not compared with it.
            Console.WriteLine("score {0:N1} (threshold 5)", score);
            foreach (string line in processor.GetFailedTestList(results, true))
                Console.WriteLine("  " + line);
        }
    }
}
