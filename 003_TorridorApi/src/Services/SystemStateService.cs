/*
 * Holds one system message string in memory; reads return whatever was last set, starting as null.
 */
using Torridor.Business.Services;

namespace Torridor.Api.Services
{

    public class SystemStateService : ISystemStateService
    {
        private string systemMessage;

        public string SystemMessage
        {
            get { return systemMessage; }
            set { systemMessage = value; }
        }
    }

}
