namespace BralaNex
{
using System.Threading;


public class BinmsgEventArgs : System.EventArgs
{
	public string destinationMailbox;
	public string replyMailbox;
	public byte[] data;
	public object clientData;

	public BinmsgEventArgs(string dbox, string rbox, byte[] data)
	{
		destinationMailbox = dbox;
		replyMailbox = rbox;
		this.data = data;
		clientData = null;
	}

	public BinmsgEventArgs(string dbox, string rbox, byte[] data, object cd)       
	{
		destinationMailbox = dbox;
		replyMailbox = rbox;
		this.data = data;
		clientData = cd;
	}
}


// This is an implementation of a condition variable as described by
// Brinch Hansen.  For the most part, you need only call condition_var()
// to create the object, then call setlock, unlock, wait, and signal as
// needed.
public class condition_var
{
	public condition_var()
	{
	}

	public void setlock()
	{
		Monitor.Enter(this);
	}

	public bool trylock()
	{
		// Returns at once; false means another thread holds the lock.
		return Monitor.TryEnter(this);
	}

	public void unlock()
	{
		Monitor.Exit(this);
	}

	public void wait()
	{
		// Caller must hold the lock via setlock, or Monitor throws; the lock is released while
		// waiting and retaken before return.
		Monitor.Wait(this);
	}

	public bool timedwait(int secs)
	{
		// Converts seconds to the millisecond timeout Monitor.Wait expects; 5 gives 5000 ms.
		// Returns false on timeout, and the lock is held again either way.
		return Monitor.Wait(this, 1000*secs);
	}

	public void signal()
	{
		// Wakes at most one waiter, and only after the caller unlocks.
		Monitor.Pulse(this);
	}

	public void broadcast()
	{
		Monitor.PulseAll(this);
	}
}


internal class dmh_msg
{
	internal const uint DMH_MAGIC = 0xABC0BEEF;
	public uint magic;
	public string msg;
	public condition_var cv;
	public dmh_msg()
	{
		msg = null;
		magic = DMH_MAGIC;
		cv = new condition_var();
	}
	~dmh_msg()
	{
		// Clearing the marker in the finalizer lets a stale record be told apart from a live one.
		magic = 0;
	}
}

internal class dmh_binmsg
{
	internal const uint DMH_MAGIC = 0xABC0BEEF;
	internal uint magic;
	internal byte[] msg;
	internal condition_var cv;

	internal dmh_binmsg()
	{
		msg = null;
		magic = DMH_MAGIC;
		cv = new condition_var();
	}
	~dmh_binmsg()
	{
		magic = 0;
	}
}


/// <summary>
/// Registration flags for when(): each is a bit of its own, and WM_NORMAL (0) is a text Whennext.
/// </summary>
[System.Flags]
internal enum wmflags
{
	WM_NORMAL = 0,
	WM_EVERY = 1,
	WM_BINARY = 2,
	WM_CLIENTDATA = 4,
	WM_ONCE = 8
}

internal class whenmsg_rec
{
	internal int flags;
	internal object ClientData;
	internal object callback;
}

}
