/*
 * Defines two event-data classes. One pairs phone-call data, held as a string array, with a
 * FoundDaten value nested in the TapiIncallSocketConnection class. The other carries target,
 * entity and name strings.
 */
using System;
using FoundDaten = TapiIncallSocketConnection.TapiIncallSocketConnection.FoundDaten;
namespace TapiIncallSocketConnection
{
    public class OpenPhonecallEventArgs : EventArgs
    {
        private string[] phonecalldaten;
        private FoundDaten foundDaten;

        public OpenPhonecallEventArgs(string[] phonecalldat, FoundDaten foundDat)
        {
            // The array reference is stored without copying, so later changes the caller makes to
            // its elements show through PhonecallDaten.
            this.phonecalldaten = phonecalldat;
            this.foundDaten = foundDat;
        }

        public string[] PhonecallDaten
        {
        get { return phonecalldaten; }
        }

        public FoundDaten FoundDaten
        {
        get { return foundDaten; }
        }
    }
    /// <summary>
    /// Same shape as OpenDatasetEventArgs, declared as a separate type.
    /// </summary>
    public class LinkClickedEventArgs : EventArgs
    {

        private string target;
        private string entity;
        private string name;

        public LinkClickedEventArgs(string targ, string ent, string nam)
        {
            this.target = targ;
            this.entity = ent;
            this.name = nam;
        }

        public string Target
        {
        get { return target; }
        }
        public string Entity
        {
        get { return entity; }
        }
        public string Name
        {
        get { return name; }
        }
    }    
}
