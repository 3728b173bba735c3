/*
 * Runs every cached rule command against a message and collects the ones that matched;
 * CommandCache holds those commands. GetTestResults runs the commands in precedence order on a
 * worker thread, waits a bounded time for a signal, then aborts the worker if it is still alive,
 * returning whatever matches were recorded by then. Each match is recorded twice: by rule name, so
 * later meta commands can read it, and by command together with its context. ProcessAllRules sums
 * the rounded scores of the matches into a result with threshold 5. CommandCache builds the
 * command list from a parsed rule set, applies scores and descriptions, drops unsupported commands
 * and sorts by precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EvbeDex.Spam.SpamAssassin.RuleExecutionEngine.Commands;
using EvbeDex.Spam.SpamAssassin.RuleParser;

namespace EvbeDex.Spam.SpamAssassin.RuleExecutionEngine
{
    public class RuleProcessor
    {
        /// <summary>
        /// Maps each matched command to the context it ran in. The worker thread writes it, and the
        /// caller gets it back.
        /// </summary>
        private readonly Dictionary<CommandBase, RuleProcessingContext> internalResults = new Dictionary<CommandBase, RuleProcessingContext>();
        /// <summary>
        /// The worker sets this when it finishes, so the caller can stop waiting before the
        /// timeout.
        /// </summary>
        private readonly AutoResetEvent waitHandle = new AutoResetEvent(false);

        public SpamAssassinResult ProcessAllRules(MessageContext messageContext)
        {
            Dictionary<CommandBase, RuleProcessingContext> results = GetTestResults(messageContext);

            // Every entry is a matched rule, so the score is their sum. For example, matches
            // rounded to 2.5 and 3.0 give 5.5 against a threshold of 5.
            var result = new SpamAssassinResult {Score = results.Sum(pair => pair.Key.RoundedScore), Threshold = 5};
            foreach (var pair in results)
                result.FailedRules.Add(pair.Value);
            return result;
        }

        public Dictionary<CommandBase, RuleProcessingContext> GetTestResults(MessageContext messageContext)
        {
            // The commands run on a separate thread so a slow rule cannot hold the caller past the
            // wait.
            var executionThread = new Thread(() => GetTestResultsInternal(messageContext));
            executionThread.Start();
            // Returns on the signal or on timeout. The return value is not checked; the liveness
            // test below decides whether to abort.
            waitHandle.WaitOne(3.Seconds());

            // After waiting too long we need to abort this thread
            // That way we won't be messing up someold threads after it is supposed to be finished
            try
            {
                // Locking on this pairs with the worker's lock around Set, so the abort cannot
                // land while the worker is signalling.
                lock (this)
                {
                    if (executionThread.IsAlive)
                        executionThread.Abort();
                }
            }
            catch { }

            return internalResults;
        }

        private void GetTestResultsInternal(MessageContext messageContext)
        {
            // One dictionary shared by every command's context in this run, so a meta command sees
            // the matches of commands sorted before it.
            var currentResults = new Dictionary<string, bool>();
            foreach (var command in CommandCache.Commands)
            {
                var currentContext = new RuleProcessingContext(messageContext, currentResults);
                bool didMatch = false;
                // A command that throws counts as not matched, and the loop continues.
                try
                {
                    didMatch = command.Execute(currentContext);
                }
                catch (Exception)
                {
                }

                if (didMatch)
                {
                    // Several commands can share a rule name; any one of them matching marks the
                    // name true.
                    if (currentResults.ContainsKey(command.Rule.RuleName))
                    {
                        currentResults[command.Rule.RuleName] = true;
                    }
                    else
                    {
                        currentResults.Add(command.Rule.RuleName, true);
                    }
                    // Only matches are stored, so the results hold just the rules that fired.
                    internalResults[command] = currentContext;
                }
            }

            // Signal that this thread finished
            // We lock here because if we 'Abort()' this thread while in the middle of execution, it will mess up the program state
            lock (this)
            {
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Formats each match as its rounded score and rule name, for example "2.5 MY_RULE", with
        /// the description appended when requested. Names starting with an underscore are skipped.
        /// </summary>
        public List<string> GetFailedTestList(Dictionary<CommandBase, RuleProcessingContext> results, bool withDescriptions)
        {
            var testResults = new List<string>();
            foreach (var pair in results)
            {
                if (!pair.Key.Rule.RuleName.StartsWith("_")) //exclude plugin internals
                    testResults.Add(string.Format("{0:N1} {1}{2}", pair.Key.RoundedScore, pair.Key.Rule.RuleName, withDescriptions ? " " + pair.Key.Description : string.Empty));
            }
            return testResults;
        }
    }

    public static class CommandCache
    {
        /// <summary>
        /// A process-wide list shared by all processors; it is replaced with a sorted copy at the
        /// end of each load.
        /// </summary>
        private static List<CommandBase> commands = new List<CommandBase>();

        public static List<CommandBase> Commands
        {
            get { return commands; }
        }

        /// <summary>
        /// Adds to any commands already loaded. Scores and descriptions go to the first command
        /// with the same rule name, so those passes must follow both rule lists. The removal of
        /// unsupported commands and the sort come last so they cover every added command.
        /// </summary>
        public static void LoadFromRuleSet(RuleSet rules)
        {
            lock (commands)
            {
                foreach (var rule in rules.Rules)
                {
                    var command = rule.GetCommand();
                    if (command != null)
                        commands.Add(command);
                }

                foreach (var rule in rules.MetaRules)
                {
                    var command = rule.GetCommand();
                    if (command != null)
                        commands.Add(command);
                }

                foreach (var rule in rules.ScoreRules)
                {
                    double score = rule.GetScore();
                    // A score for a rule that has no command is ignored.
                    var command = commands.FirstOrDefault(c => c.Rule.RuleName == rule.RuleName);
                    if (command != null)
                        command.Score = score;
                }

                foreach (var rule in rules.DescribeRules)
                {
                    string description = rule.Rule;
                    var command = commands.FirstOrDefault(c => c.Rule.RuleName == rule.RuleName);
                    if (command != null)
                        command.Description = description;
                }

                // Unsupported commands stay in the list while scores and descriptions are applied,
                // and are removed only now.
                commands.RemoveAll(c => c is UnsupportedCommand);
                // OrderBy is a stable sort, so commands of equal precedence keep their load order.
                commands = commands.OrderBy(r => r.Precedence).ToList();
            }
        }
    }
}
