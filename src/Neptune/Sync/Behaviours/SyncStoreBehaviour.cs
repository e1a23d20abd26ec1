/*
 * Links pipeline sync operations to a store: the commit, get and delete behaviour methods each
 * pass the operation's subject type and data to the injected store. Store exceptions are caught
 * and recorded on the pipe context with code -1, so the pipeline goes on instead of throwing.
 */
using System;
using System.Threading.Tasks;
using quaritor.Neptune.Core;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.Behaviours
{
	public class SyncStoreBehaviour : IBehaviour
	{
		#region config

		private readonly INeptuneStore _store;
		public SyncStoreBehaviour(INeptuneStore store) => _store = store;

		#endregion
		
		#region Commit Methods
		[BehaviourCommit]
		public async Task CommitAsync(SyncOpData syncOpData, PipeContext pipeContext )
		{
			// A null or empty item list skips the store call, so nothing is committed and no error
			// is added.
			if (syncOpData.Items == null || syncOpData.Items.Count == 0)
			{
				return;
			}

			try
			{
				await _store.CommitAsync(syncOpData.SubjectType, syncOpData.Items, syncOpData.PropData);
			}
			catch (Exception ex)
			{
				pipeContext.AddError(-1, $"SyncStoreBehaviour Exception {ex.Message}");
			}
			
		}

		#endregion
		
		#region GET Methods
		
		[BehaviourGet]
		public async Task GetAsync(SyncOpData syncOpData, PipeContext pipeContext )
		{
			try
			{
				await _store.CommitAsync(syncOpData.SubjectType, syncOpData.Items, syncOpData.PropData);
			}
			catch (Exception ex)
			{
				pipeContext.AddError(-1, $"SyncStoreBehaviour Exception {ex.Message}");
			}
		}
        
		#endregion
		
		#region Delete Methods
		
		[BehaviourDelete]
		public async Task DeleteAsync(SyncOpData syncOpData, PipeContext pipeContext )
		{
			try
			{
				// Deletion works from the operation's ids, not its items.
				await _store.DeleteAsync(syncOpData.SubjectType, syncOpData.Ids);
			}
			catch (Exception ex)
			{
				pipeContext.AddError(-1, $"SyncStoreBehaviour Exception {ex.Message}");
			}
		}
		
		#endregion
	}
}
