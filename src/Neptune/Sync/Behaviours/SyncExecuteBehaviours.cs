/*
 * Each method runs the pipeline for one operation: it passes the pipeline and op data to
 * PipelineProcessesAsync.ProcessPipelineOperation with the commit, get or delete attribute type.
 * These are the attributes that tag behaviour methods such as CommitAsync, GetAsync and
 * DeleteAsync.
 */
using System;
using System.Threading.Tasks;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Behaviours
{
	public static class SyncExecuteBehaviours
	{
		public static async Task<PipelineResponse> Commit<TSubject>( NeptunePipeline pipeline, SyncOpData syncOpData )
			=> await PipelineProcessesAsync.ProcessPipelineOperation( typeof(BehaviourCommitAttribute), pipeline, syncOpData );

		public static async Task<PipelineResponse> Get( NeptunePipeline pipeline, SyncOpData syncOpData )
			=> await PipelineProcessesAsync.ProcessPipelineOperation( typeof(BehaviourGetAttribute), pipeline, syncOpData );

		public static async Task<PipelineResponse> DeleteAsync( NeptunePipeline pipeline, SyncOpData syncOpData )
			=> await PipelineProcessesAsync.ProcessPipelineOperation( typeof(BehaviourDeleteAttribute), pipeline, syncOpData );
	}
}
