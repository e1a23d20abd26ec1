/*
 * Sends the prepared SendToServerDeltas to the remote table resolver and stores the deltas it
 * returns in RemoteDeltas, where later stages read them. An empty send list skips the call and
 * leaves RemoteDeltas as it was. A failed response only adds a message with its code, and
 * RemoteDeltas is left unchanged.
 */
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Behaviours
{
	public class SendToServerBehaviour<TStoreDelta> : IBehaviour where TStoreDelta : class, IStoreDelta
    {
		[BehaviourDo]
		public async Task DoAsync( SyncOpData syncOpData, PipeContext pipeContext )
		{
			// SendToServerDeltas must be non-null, since Count is read before any check.
			Logger.Debug( "SendToServerBehaviour DoAsync " + syncOpData.SendToServerDeltas.Count.ToString() );

			if ( syncOpData.SendToServerDeltas.Count == 0)
			{
				pipeContext.AddMessage( "No deltas to send to server" );
				return;
			}

			// Send the deltas to the server.
			var response = await SendDeltasToServer( syncOpData );

			if ( response.Success )
			{
				// A null delta list becomes an empty one, so a successful send always leaves
				// RemoteDeltas non-null.
				syncOpData.RemoteDeltas = response.Deltas?.Cast<IStoreDelta>().ToList() ?? new List<IStoreDelta>();
				pipeContext.AddMessage( $"Successfully sent[{syncOpData.SendToServerDeltas?.Count ?? 0}] recieved[{syncOpData.RemoteDeltas?.Count ?? 0}]" );
			}
			else
			{
				pipeContext.AddMessage( $"Failed to send deltas to server\nTODO:Add the messages to the report", response.Code );
			}
		}

		private async Task<TableResolverResponse<TStoreDelta>> SendDeltasToServer( SyncOpData syncOpData )
        {
            Logger.Debug( $"SendToServerBehaviour send {syncOpData.SendToServerDeltas.Count}" );

			// Each store delta is sent as a DTO, together with the op's SyncAtTimestamp.
			var dtoDeltas = syncOpData.SendToServerDeltas.Select( x => DeltaDTO.FromStoreDelta( x ) ).ToList();

            return await RemoteServiceResolver<TStoreDelta>.SendToResolveTable(
							syncOpData.IdentityId,
							syncOpData.Credentials,
							syncOpData.TableMapInfo,
							syncOpData.SyncAtTimestamp,
							dtoDeltas);
        }
    }
}
