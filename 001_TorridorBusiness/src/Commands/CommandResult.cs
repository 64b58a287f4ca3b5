/*
 * Carries a command's description, serialized payload, target project id, command type and typed
 * result together.
 */
using System;
using System.Text.Json.Serialization;

namespace Torridor.Business.Commands
{
    public class CommandResult<T> 
    {
        public string CommandDescription { get; set; }
        public string serializationData { get; set; }
        public Guid TargetProjectId { get; set; }
        public Type CommandType { get; set; }
        public T Result { get;  set; }
    }
}
