using System;
using System.Threading;
using System.Collections.Generic;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    /// <summary>
    ///	Delegate type of callback for asset attachment compaction
    /// </summary>
    /// <param name="candidates"></param>
    /// <param name="onProgress"></param>
    /// <param name="cancellation"></param>
    public delegate void AttachmentCompactionHandler
    (
        HashSet<string> candidates,
        Action onProgress,
        CancellationToken cancellation
    );

    //----------------------------------------------------------------------
    /// <summary>
    ///	Interface of asset attachment compaction task
    /// </summary>
    public interface IAttachmentCompactionTask : IDisposable
	{
		/// <summary>
		/// Initializer
		/// </summary>
		/// <param name="handler"></param>
		/// <param name="databasePath"></param>
		/// <param name="settings"></param>
		void Initialize
		(
			AttachmentCompactionHandler handler,
			string databasePath,
			IAttachmentCompactionTaskSettings settings
		);

		/// <summary>
		///	Terminator
		/// </summary>
		void Terminate();

		/// <summary>
		/// Scan all of associated database documents and collect referenced
		/// blobs.
		/// </summary>
		void ScanAll( CancellationToken cancellation );

        /// <summary>
        ///	Manual invocation of compaction task
        /// </summary>
        /// <param name="scanAll"></param>
        void InvokeCompaction( bool scanAll );

		/// <summary>
		///	Increment the suspend count to avoid execution of compaction.
		/// </summary>
		void IncrementSuspendCount();

		/// <summary>
		///	Decrement the suspend count to allow execution of compaction.
		/// </summary>
		void DecrementSuspendCount( Nullable<int> delayTime = null );

        /// <summary>
        /// Obtain number of compaction candidates
        /// </summary>
        int CandidateCount { get; }

        /// <summary>
        ///	Notify that the blob is using now.
        /// </summary>
        /// <param name="using"></param>
        void NotifyUsing( IEnumerable<string> @using );
		/// <summary>
		/// Single-key convenience form of the overload above.
		/// </summary>
		void NotifyUsing( string @using );

		/// <summary>
		/// Notify that the blob is removed now
		/// </summary>
		void NotifyRemoved( IEnumerable<string> removed );
		/// <summary>
		/// Single-key convenience form of the overload above.
		/// </summary>
		void NotifyRemoved( string removed );

		//------------------------------------------------------------
		/// <summary>
		///	Proxy of suspended state
		/// </summary>
		public struct Suspender : IDisposable
		{
			/// <summary>
			/// Held by value, so a copy of this struct disposed separately would decrement the
			/// parent's count a second time.
			/// </summary>
			private IAttachmentCompactionTask parent;
			private Nullable<int> delayTime;

			/// <summary>
			/// The suspend count rises as soon as the struct is constructed; pair each instance
			/// with exactly one Dispose, normally through a using statement.
			/// </summary>
			public Suspender( IAttachmentCompactionTask parent, Nullable<int> delayTime )
			{
				this.parent = parent;
				this.delayTime = delayTime;
				// This call comes after both fields are set, so the struct is fully formed before
				// the parent sees the suspension.
				parent.IncrementSuspendCount();
			}

			/// <summary>
			/// A default-constructed Suspender has a null parent, so disposing it throws instead of
			/// decrementing.
			/// </summary>
			public void Dispose()
			{
				// The delay given at construction is passed back here, letting the caller choose
				// how long compaction waits once this suspension ends.
				parent.DecrementSuspendCount( this.delayTime );
			}
		}
	}
}
