/*
 * Disposes, on request, every IDisposable among the objects it holds, in insertion order, skipping
 * the rest.
 */
using System;

    internal class DisposableList : IDisposable
	{
		internal readonly System.Collections.Generic.LinkedList<object> Disposables = new System.Collections.Generic.LinkedList<object>();

		private void DisposeAll()
		{
			// Items stay in the list, so another Dispose call disposes them again.
			foreach (object item in Disposables)
			{
				if (item is IDisposable)
				{
					((IDisposable)item).Dispose();
				}
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeAll();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

	}
