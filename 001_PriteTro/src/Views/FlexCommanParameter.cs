/*
 * Pairs a command string with the collection data element it applies to, as one command parameter.
 */
using PriteTro.CollectionStuff.Data;

namespace PriteTro.Views
{
    public class FlexCommanParameter
    {
        public FlexCommanParameter(string command, Collection.DataElement data)
        {
            this.command = command;
            this.data = data;
        }

        public string command;
        public Collection.DataElement data;
    }
}
