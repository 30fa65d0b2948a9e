/*
 * Carries the item, change kind and outcome of a sync operation to event handlers; the
 * two-argument constructor leaves Success false.
 */
using System;
using DordaTra.SyncTargets;

namespace DordaTra {
	public class SyncItemEventArgs : EventArgs {
		public readonly SyncItem Item;
		public readonly SyncItemChange.ChangeType ChangeType;
		public readonly bool Success;

		public SyncItemEventArgs(SyncItem item, SyncItemChange.ChangeType changeType) {
			Item = item;
			ChangeType = changeType;
		}
		
		public SyncItemEventArgs(SyncItem item, SyncItemChange.ChangeType changeType, bool success) : this(item, changeType) {
			Success = success;
		}
	}
}
