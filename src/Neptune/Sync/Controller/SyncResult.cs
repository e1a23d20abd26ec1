/*
 * Collects one sync run's outcome for a single type: the run timestamp, the id lists and the
 * pipeline messages. Both error views are recomputed from PipelineMessages on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using quaritor.Neptune.Pipeline;

namespace quaritor.Neptune.Sync.Controller
{
    public class SyncResult
    {
        public Type ClassType;
        /// <summary>
        /// Unix seconds taken once at the start of the run.
        /// </summary>
        public long SyncedAt; 
        public List<Message> PipelineMessagesWithErrors => PipelineMessages.Where(message => message.Error).ToList();
        public bool HasError => PipelineMessages.Any(message => message.Error);
        public List<string> PushedIds= new List<string>();
        public List<string> DeletedIds= new List<string>();
        public List<string> UpdatedIds = new List<string>();
        public List<Message> PipelineMessages= new List<Message>();
    }
}
