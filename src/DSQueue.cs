namespace BralaNex
{
	/// <summary>
	///		Summary description for DSQueue.
	/// </summary>

	public class DSbuff : DString {
		internal DSbuff next;

		public DSbuff(int sz) : base(sz) {
			next = null;
		}
	}

	/// <summary>
	/// Circular singly linked FIFO where last.next is the head, so append and removal are both
	/// constant time under the lock.
	/// </summary>
	public class DSQueue {
		private DSbuff last;
		private condition_var cv;

		public DSQueue() {
			last = null;
			cv = new condition_var();
		}

		public void append(DSbuff p) {
			cv.setlock();
			if (last != null) {
				p.next = last.next;
				last = last.next = p;
			} else {
				last = p;
				last.next = last;
			}
			cv.broadcast();
			cv.unlock();
		}

		/// <summary>
		/// Waits at most once when empty and returns null if still empty, which lets interrupt()
		/// release a blocked reader.
		/// </summary>
		public DSbuff gethead() {
			DSbuff t;

			cv.setlock();
			if (last == null) {
                // Wakes wait_empty callers, since an empty queue is what they wait for.
                cv.broadcast();
				cv.wait();
			}

			if (last == null) {
				cv.unlock();
				return null;
			}
			t = last.next; /* Get first buffer on queue. */
			if (t == last)
				last = null;
			else
				last.next = t.next; /* Splice it off. */
			t.next = null;

			cv.unlock();
			return t;
		}

        /// <summary>
        /// Wait till the queue is empty.
        /// </summary>
        /// <returns>Always 0.</returns>
		public int wait_empty() {
			cv.setlock();
			while (last != null) {
				cv.wait();
			}
			cv.unlock();
			return 0;
		}

		public void interrupt() {
			cv.setlock();
			cv.broadcast();
			cv.unlock();
		}
	}
}
