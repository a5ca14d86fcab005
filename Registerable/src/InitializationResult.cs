/*
 * Collects the outcome of an initialization as a success flag plus a list of problem messages,
 * starting as successful with no messages. Add merges another result into this one and then calls
 * the ChildAdd hook, so a derived type can merge its own data after the base fields. A static
 * event lets code announce a result to all subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Registerable
{
    public class InitializationResult
    {
        /// <summary>
        /// Static, so one subscriber list serves every instance, and OnInitializationStatusChanged
        /// raises it with a null sender.
        /// </summary>
        public static event EventHandler<InitializationStatusChangedEventArgs> InitializationStatusChanged;

        private bool ok;

        public bool Ok
        {
            get { return ok; }
            set { ok = value; }
        }

        private List<string> problemMessages;

        public List<string> ProblemMessages
        {
            get { return problemMessages; }
            set { problemMessages = value; }
        }

        public InitializationResult()
        {
            this.ProblemMessages = new List<string>();
            this.Ok = true;
        }

        public void Add(InitializationResult initializationResult)
        {
            if (initializationResult == null) return;
            // AND-ing the flags means the merged result is Ok only if both were: true and false
            // give false, and the result stays false after that.
            this.Ok &= initializationResult.Ok;
            this.ProblemMessages.AddRange(initializationResult.ProblemMessages);
            ChildAdd(initializationResult);
        }

        protected virtual void ChildAdd(InitializationResult initializationResult)
        {
        }

        public static void OnInitializationStatusChanged(InitializationResult initializationResult)
        {
            InitializationStatusChangedEventArgs eventArgs = new InitializationStatusChangedEventArgs(initializationResult);
            var handler = InitializationStatusChanged;
            if (handler != null) handler(null, eventArgs);
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            // Messages are joined with no separator, so "a" and "b" give "ab".
            foreach (var problemMessage in ProblemMessages)
            {
                result.Append(problemMessage);
            }
            return result.ToString();
        }
   }
}
