/*
 * Event data holding a target, entity and name string; the constructor stores them and read-only
 * properties return them.
 */
using System;
namespace TapiIncallSocketConnection
{
    public class OpenDatasetEventArgs : EventArgs
    {

        private string target;
        private string entity;
        private string name;

        /// <summary>
        /// Arguments are stored without checks, so null or empty strings pass through.
        /// </summary>
        public OpenDatasetEventArgs(string targ, string ent, string nam)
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
