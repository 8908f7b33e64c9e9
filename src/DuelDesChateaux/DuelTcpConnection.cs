/*
 * Runs a TcpClient on two background threads that exchange length-prefixed UTF-8 text messages,
 * each framed as a 4-byte big-endian length followed by the bytes. Callers queue messages with
 * Send and poll with TryRead, while the reader and writer threads move data between the socket and
 * two concurrent queues. The connection closes on any read or write failure, on a frame length
 * outside 2..maxRead, or on more than 128 pending messages in either direction. The wake event is
 * disposed only after both threads end, so a late Wake is skipped instead of touching a disposed
 * handle.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DuelDesChateaux
{
public sealed class DuelTcpConnection:IDisposable
{
readonly TcpClient socket;
readonly ConcurrentQueue<string> incoming=new ConcurrentQueue<string>();
readonly ConcurrentQueue<string> outgoing=new ConcurrentQueue<string>();
readonly int maxRead;
readonly AutoResetEvent signal=new AutoResetEvent(false);
readonly DuelTrafficCounters traffic;
readonly object signalLock=new object();
/// <summary>
/// workers starts at 2, one for each thread, and the last thread to finish disposes the signal.
/// </summary>
int closed,received,queued,workers=2;
bool signalDisposed;
public bool Closed{get{return Volatile.Read(ref closed)!=0;}}
public int PendingIncoming{get{return Math.Max(0,Volatile.Read(ref received));}}
public int PendingOutgoing{get{return Math.Max(0,Volatile.Read(ref queued));}}

public DuelTcpConnection(TcpClient client,int maxReadBytes,DuelTrafficCounters traffic=null)
{
socket=client;
maxRead=maxReadBytes;
this.traffic=traffic;
socket.NoDelay=true;
socket.SendTimeout=5000;
new Thread(ReadLoop){IsBackground=true,Name="Duel TCP reception"}.Start();
new Thread(WriteLoop){IsBackground=true,Name="Duel TCP envoi"}.Start();
}
public bool TryRead(out string text)
{
if(incoming.TryDequeue(out text))
{
Interlocked.Decrement(ref received);
return true;
}
return false;
}
public bool Send(string text)
{
if(Closed)return false;
// Counting before enqueuing means the 129th unsent message closes the connection rather than
// growing the queue.
if(Interlocked.Increment(ref queued)>128)
{
Dispose();
return false;
}
outgoing.Enqueue(text);
Wake();
return true;
}
void Wake()
{
lock(signalLock)if(!signalDisposed)signal.Set();
}
void WorkerEnded()
{
Dispose();
if(Interlocked.Decrement(ref workers)!=0)return;
lock(signalLock)
{
signalDisposed=true;
signal.Dispose();
}
}
static void ReadExactly(Stream stream,byte[] bytes,int length)
{
int done=0;
while(done<length)
{
int n=stream.Read(bytes,done,length-done);
if(n==0)throw new EndOfStreamException();
done+=n;
}
}
void ReadLoop()
{
try
{
NetworkStream stream=socket.GetStream();
byte[] prefix=new byte[4];
while(!Closed)
{
ReadExactly(stream,prefix,4);
// Big-endian decode: the bytes 00 00 01 2C give 300.
int length=(prefix[0]<<24)|(prefix[1]<<16)|(prefix[2]<<8)|prefix[3];
if(length<2||length>maxRead)throw new IOException("Taille de message refusée");
byte[] data=new byte[length];
ReadExactly(stream,data,length);
if(traffic!=null)traffic.Received(length+4);
if(Interlocked.Increment(ref received)>128)throw new IOException("Trop de messages");
// This decoder throws on invalid UTF-8, which ends the reader and closes the connection.
incoming.Enqueue(new UTF8Encoding(false,true).GetString(data));
}
}
catch(Exception)
{
Dispose();
}
finally{WorkerEnded();}
}
void WriteLoop()
{
try
{
NetworkStream stream=socket.GetStream();
while(!Closed)
{
string text;
if(!outgoing.TryDequeue(out text))
{
// The 500 ms timeout lets the loop check Closed again even if a wake is missed.
signal.WaitOne(500);
continue;
}
Interlocked.Decrement(ref queued);
byte[] data=Encoding.UTF8.GetBytes(text);
int length=data.Length;
byte[] prefix=new byte[]
{
(byte)(length>>24),(byte)(length>>16),
(byte)(length>>8),(byte)length
};
stream.Write(prefix,0,4);
stream.Write(data,0,length);
if(traffic!=null)traffic.Sent(length+4);
}
}
catch(Exception)
{
Dispose();
}
finally{WorkerEnded();}
}
public void Dispose()
{
if(Interlocked.Exchange(ref closed,1)!=0)return;
socket.Close();
Wake();
}
}
}
