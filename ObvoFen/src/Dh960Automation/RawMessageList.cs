/*
 * Loads a command file into an observable list of raw messages, one per file line, then marks each
 * message valid or not against the given read and write security levels. ParseCommandFile clears
 * the list before reading, so an exception part-way leaves only the lines added so far, and it
 * reports any failure by returning false instead of throwing. ApplySecuritySettings can also be
 * called alone to re-check every item when the levels change.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

using ObvoFen.MeterProxyLib;
using ObvoFen.Dh960Protocol;

namespace ObvoFen.Dh960Automation
{
    /// <summary>
    /// RawMessageList class
    /// </summary>
    public class RawMessageList : ObservableCollection<RawMessage>
    {
        /// <summary>
        /// Parse Command file method
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="readSecurityLevel"></param>
        /// <param name="writeSecurityLevel"></param>
        /// <returns></returns>
        public bool ParseCommandFile(string fileName, GenericMeterProxy.enSecurityLevel readSecurityLevel, GenericMeterProxy.enSecurityLevel writeSecurityLevel)
        {
            this.Clear();
            string[] fileLines;
            try
            {
                fileLines = File.ReadAllLines(fileName);
                foreach (string line in fileLines)
                {
                    // Count is read before Add, so the first line gets Index 1, the second 2.
                    this.Add(new RawMessage(line) {Index=this.Count+1});
                }

                ApplySecuritySettings(readSecurityLevel, writeSecurityLevel);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ApplySecuritySettings
        /// </summary>
        /// <param name="readSecurityLevel"></param>
        /// <param name="writeSecurityLevel"></param>
        public void ApplySecuritySettings(GenericMeterProxy.enSecurityLevel readSecurityLevel, GenericMeterProxy.enSecurityLevel writeSecurityLevel)
        {
            foreach (RawMessage item in this)
            {
                bool OK = true;

                // Types not named in this switch keep OK as true.
                switch (item.Type)
                {
                    case Dh960CommandDictionary.enCmdType.Read:
                        OK = readSecurityLevel != GenericMeterProxy.enSecurityLevel.None;
                        break;

                    case Dh960CommandDictionary.enCmdType.Write:
                    case Dh960CommandDictionary.enCmdType.Reprog:
                    case Dh960CommandDictionary.enCmdType.Reset:
                        OK = writeSecurityLevel != GenericMeterProxy.enSecurityLevel.None;
                        break;

                    case Dh960CommandDictionary.enCmdType.UnKnown:
                        OK = false;
                        break;
                }

                // OK now means the message's authentication must match what the level requires:
                // with read level None, OK is false, so only a non-authenticated read message is
                // valid.
                OK = (Dh960CommandDictionary.IsAuthenticated(item.MessageId) == OK);

                item.IsValid = OK;

                // Both variants of the id are stored whether or not the item is valid.
                item.AuthVersion = Dh960CommandDictionary.GetAuthVersion(item.MessageId);
                item.NotAuthVersion = Dh960CommandDictionary.GetNotAuthVersion(item.MessageId);
            }
        }
    }
}
