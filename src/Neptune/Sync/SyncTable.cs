/*
 * Runs the commit, get and delete passes of one NeptunePipeline and reports progress through
 * Observer. Each method raises one event at progress 0 out of the pipeline's behaviour count and
 * awaits SyncExecuteBehaviours. It then sets progress to that count, attaches the resulting items
 * and raises the same event object again.
 */
using quaritor.Neptune;
using quaritor.Neptune.Store;
using quaritor.Neptune.Pipeline;
using System.Threading.Tasks;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Behaviours;

namespace quaritor.Neptune.Sync
{
   public class SyncTable
   {
      public readonly NeptunePipeline Pipeline;
      public readonly EventSubjectController<NeptunePipelineEvent> Observer = new EventSubjectController<NeptunePipelineEvent>();
      
      public SyncTable(NeptunePipeline pipeline)
      {
         this.Pipeline = pipeline;
      }

      public async Task<PipelineResponse> SyncCommit<T>(SyncOpData syncOpData)
      {
         var npe = NeptunePipelineEvent.Create<BehaviourCommitAttribute>(ProgressType.passes, 0, Pipeline.Behaviours.Count);
         // Commit stores the subject type on the event and uses the single-argument Invoke; get
         // and delete pass the type from syncOpData instead.
         npe.TypeSubject = typeof(T);
         Observer.Invoke(npe);

         var response = await SyncExecuteBehaviours.Commit<T>(Pipeline, syncOpData);

         // Progress jumps straight to the full count with no per-behaviour updates; with 3
         // behaviours, listeners see 0 and then 3.
         npe.CurrentProgress = Pipeline.Behaviours.Count;
         // The items come from the response context read as SyncOpData.
         npe.Items = response.ContextAs<SyncOpData>().Items;
         Observer.Invoke(npe);
         return response;
      }

      public async Task<PipelineResponse> SyncGet(SyncOpData syncOpData)
      {
         var npe = NeptunePipelineEvent.Create<BehaviourGetAttribute>(ProgressType.passes, 0, Pipeline.Behaviours.Count);
         Observer.Invoke(syncOpData.SubjectType, npe);

         var response = await SyncExecuteBehaviours.Get(Pipeline, syncOpData);

         npe.CurrentProgress = Pipeline.Behaviours.Count;
         npe.Items = response.ContextAs<SyncOpData>().Items;
         Observer.Invoke(syncOpData.SubjectType, npe);
         return response;
      }

      public async Task<PipelineResponse> SyncDelete(SyncOpData syncOpData)
      {
         var npe = NeptunePipelineEvent.Create<BehaviourDeleteAttribute>(ProgressType.passes, 0, Pipeline.Behaviours.Count);
         Observer.Invoke(syncOpData.SubjectType, npe);

         var response = await SyncExecuteBehaviours.DeleteAsync(Pipeline, syncOpData);

         npe.CurrentProgress = Pipeline.Behaviours.Count;
         npe.Items = response.ContextAs<SyncOpData>().Items;
         Observer.Invoke(syncOpData.SubjectType, npe);
         return response;
      }
   }
}
