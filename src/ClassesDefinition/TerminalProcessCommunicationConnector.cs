/*
 * Frames text messages over a connected TcpClient and turns incoming bytes back into callbacks.
 * The constructor starts two background threads. The receive thread polls the socket, copies each
 * read into a new byte list and enqueues it under a ReaderWriterLockSlim. The processing thread
 * drains that queue into a working buffer, and Parse extracts complete frames, invoking the
 * message or control callback on that thread. Send writes a frame straight to the socket from the
 * caller's thread, and both sending and receiving update the last-activity time that KeepAlive
 * measures. Close clears IsAlive, which stops sends and lets the processing thread exit once the
 * queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ClassesDefinition
{
    public class TerminalProcessCommunicationConnector
    {
        #region EVENTS
        /// <summary>
        /// Every callback receives this connector's Name as its first argument, so one handler can
        /// serve several connectors and tell them apart.
        /// </summary>
        public delegate void MessageRecievedCallBack(string name, string message);
        public delegate void NewConnectedCallBack(string name);
        public delegate void ControlCallBack(string name, string message);
        public delegate void ErrorCallBack(string name, string message);
        #endregion

        public bool IsAlive { get; private set; }

        public string Name { get; private set; }
        /// <summary>
        /// Creates a new TerminalProcessCommunicationConnector
        /// </summary>
        /// <param name="connector">Tcp client used to created the connector</param>
        public TerminalProcessCommunicationConnector(TcpClient connector, MessageRecievedCallBack messageCallBack, NewConnectedCallBack newConnectionCallBack, ControlCallBack controlCallBack, ErrorCallBack errorCallBack, bool keepAlive = false)
        {
            IsAlive = true;
            // Each connector gets a fresh GUID as its Name; Send's name filter and every callback
            // use it.
            Name = Guid.NewGuid().ToString();
            m_TcpClient = connector;
            m_TcpClient.Client.Blocking = true;
            m_TcpClient.SendBufferSize = 100000;
            // This stream is shared by Send's CanWrite check, the receive thread (which reassigns
            // it from GetStream before each read) and Close.
            m_TcpStream = m_TcpClient.GetStream();
            m_RecievedBuffers = new Queue<List<byte>>();
            m_QueueLock = new ReaderWriterLockSlim();
            m_CallBack = messageCallBack;
            m_NewConnectionCallBack = newConnectionCallBack;
            m_ControlCallBack = controlCallBack;
            m_ErrorCallBack = errorCallBack;
            m_KeepAlive = keepAlive;
            m_LastSentOrRecieveTime = DateTime.Now;

            // Only the processing thread uses m_WorkingBuffer, and that buffer is created before
            // that thread starts below.
            Thread recieveThread = new Thread(new ParameterizedThreadStart(Recieve));
            // Background threads do not keep the process running after its foreground threads end.
            recieveThread.IsBackground = true;
            recieveThread.Name = "RecieveThread";
            recieveThread.Start();

            m_WorkingBuffer = new List<byte>();
            Thread proccessThread = new Thread(new ThreadStart(ProccessRecivedBuffers));
            proccessThread.IsBackground = true;
            proccessThread.Name = "ProccessRecivedBuffersThread";
            proccessThread.Start();
        }

        /// <summary>
        /// The constructor does not invoke this; the owner calls it when ready, and the callback
        /// runs on the caller's thread.
        /// </summary>
        public void SendNewConnectionToCallBack()
        {
            if (m_NewConnectionCallBack != null)
            {
                m_NewConnectionCallBack(Name);
            }
        }
        /// <summary>
        /// Send message to process with connected Connector
         /// </summary>
        /// <param name="message">Message to send</param>
        /// <returns>If message sent successfully</returns>
        public bool Send(string message, string name = null, TerminalProcessCommunicationMessage.MessageType type = TerminalProcessCommunicationMessage.MessageType.Message)
        {
            // Returns false without sending when the connector is closed, or when a non-empty name
            // differs from Name. A non-writable stream or any exception closes the connector and
            // reports through the error callback.
            bool returnValue = false;
            if (IsAlive)
            {
                bool correctName = true;
                if (!string.IsNullOrEmpty(name))
                {
                    // A non-empty name that is not this connector's Name skips the send.
                    correctName = Name == name;
                }

                if (correctName)
                {
                    try
                    {
                        // Example: message "hi" with type Message becomes the bytes 2, 0, the
                        // encoded text "2", 3, followed by the two body bytes.
                        byte[] data = new TerminalProcessCommunicationMessage.TcpMessage(message, type).ToByteArray();

                        if (m_TcpStream.CanWrite)
                        {
                            try
                            {
                                m_TcpClient.Client.Send(data, data.Length, SocketFlags.None);
                                returnValue = true;
                            }
                            catch
                            {
                                throw;
                            }

                            // Resets the idle timer that KeepAlive measures, so each keep-alive
                            // that is sent also postpones the next one.
                            m_LastSentOrRecieveTime = DateTime.Now;
                        }
                        else
                        {
                            // Close itself raises "Connector is closing!!!" through the error
                            // callback, so this path reports twice: that message and then "Stream
                            // closed!".
                            Close();
                            if (m_ErrorCallBack != null)
                            {
                                m_ErrorCallBack(Name, "Stream closed!");
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        // As above, the callback receives both Close's closing message and then
                        // the exception text.
                        Close();
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, ex.Message);
                        }
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Main receiving thread
        /// </summary>
        private void Recieve(object state)
        {
            // Holds the result of the last Read. It starts at 0, so a poll with no data before any
            // read falls through to KeepAlive, and the loop runs while this value is non-negative.
            int recieveCount = 0;

            try
            {
                byte[] recivedBuffer = new byte[4096];
                do
                {
                    // Reapplied on every pass. Read below is reached only after Poll reports
                    // readable data and Available is positive, so it has bytes ready.
                    m_TcpClient.ReceiveTimeout = 10;

                    // Poll's timeout argument is in microseconds. Poll returns true when data is
                    // readable or when the connection has been closed or reset.
                    if (m_TcpClient.Connected && m_TcpClient.Client.Poll(KEEP_ALIVE_TIMEOUT_IN_MILISECONDS, SelectMode.SelectRead))
                    {
                        // A readable socket with nothing available means the peer has closed the
                        // connection, so the else branch closes this connector.
                        if (m_TcpClient.Available > 0)
                        {
                            m_TcpStream = m_TcpClient.GetStream();
                            // Reads at most 4096 bytes per pass; a larger burst arrives over
                            // several passes, and Parse rejoins the pieces in m_WorkingBuffer.
                            recieveCount = m_TcpStream.Read(recivedBuffer, 0, recivedBuffer.Length);

                            if (recieveCount > 0)
                            {
                                m_LastSentOrRecieveTime = DateTime.Now;
                                // A fresh list per read, because the queued list is handed over to
                                // the processing thread.
                                List<byte> workingBuffer = new List<byte>();
                                for (int i = 0; i < recieveCount; i++)
                                {
                                    workingBuffer.Add(recivedBuffer[i]);
                                }

                                // If the queue lock cannot be taken within its retries, this chunk
                                // is dropped (see PutRecivedBuffer).
                                PutRecivedBuffer(workingBuffer);
                            }
                            else if (recieveCount < 0)
                            {
                                Close();
                                break;
                            }
                            else if (!KeepAlive())
                            {
                                break;
                            }
                        }
                        else
                        {
                            Close();
                            break;
                        }
                    }
                    else if (recieveCount < 0)
                    {
                        Close();
                        break;
                    }
                    else if (!KeepAlive())
                    {
                        break;
                    }
                }
                while (recieveCount >= 0); // Loop until we disconnect 
            }
            catch
            {
                // Any exception in the loop closes the connector and ends the receive thread.
                Close();
            }
        }

        /// <summary>
        /// Sends a keep alive message if the message is enabled
        /// </summary>
        /// <returns>false if keep alive is enabled and didn't send message </returns>
        protected bool KeepAlive()
        {
            bool returnValue = true;
            if (m_KeepAlive)
            {
                TimeSpan elapsedTime = DateTime.Now - m_LastSentOrRecieveTime;
                // Example: if the last activity was 31,000 ms ago, then 31,000 > 30,000, so a
                // KeepAlive frame carrying "Keep Alive!" is sent and Send resets the timer. A
                // receiving Parse invokes no callback for that type.
                if (elapsedTime.TotalMilliseconds > KEEP_ALIVE_TIMEOUT_IN_MILISECONDS)
                {
                    Send("Keep Alive!", null, TerminalProcessCommunicationMessage.MessageType.KeepAlive);
                }

                if (!returnValue)
                {
                    Close();
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Sleeps 500 ms whenever the queue is empty. While chunks are waiting, it takes one per
        /// pass without sleeping and appends it to m_WorkingBuffer, so a frame split across reads
        /// is joined before parsing.
        /// </summary>
        private void ProccessRecivedBuffers()
        {
            // Runs until Close clears IsAlive and the bytes still queued are parsed.
            while (IsAlive || GetQueueLength() > 0)
            {
                if (GetQueueLength() > 0)
                {
                    List<byte> recivedBuffer = GetRecivedBuffer();
                    m_WorkingBuffer.AddRange(recivedBuffer);
                    Parse();
                }

                if (GetQueueLength() == 0)
                {
                    Thread.Sleep(RECIEVE_INTERVAL_IN_MILISECONDS);
                }
            }
        }
        /// <summary>
        /// Parse the message and output with it's callback
        /// </summary>
        private void Parse()
        {
            byte[] data = null; // Used to see how many messages we had

            if (m_WorkingBuffer.Count > 0)
            {
                data = m_WorkingBuffer.ToArray();
            }

            // Frame layout: a Start byte, one type byte, the body length as decimal text, an End
            // byte, then exactly that many body bytes.
            bool startWorking = data.Length > 0; // If we have messages waiting to be parsed
            int i = 0; // Start of current messages
            int lastCheckedIndex = 0;
            while (startWorking) // Run until we went over all messages
            {
                try
                {
                    for (; i < data.Length; i++) // Find message start
                    {
                        if (data[i] == TerminalProcessCommunicationMessage.Start)
                        {
                            break;
                        }
                    }

                    if (i == data.Length) // If we haven't found message start finish
                    {
                        // Clears every byte when no further Start byte exists after the last
                        // consumed frame. Count then becomes 0, so the trimming step after the
                        // loop is skipped.
                        m_WorkingBuffer.Clear();
                        break; // we're done
                    }

                    int j;
                    // The End search starts at i and walks through the type and length bytes. The
                    // body of a complete Message or Control frame is then located by size, not by
                    // searching, so Start or End bytes inside it do not split it.
                    for (j = i; j < data.Length; j++) // Find message end
                    {
                        if (data[j] == TerminalProcessCommunicationMessage.End)
                        {
                            break;
                        }
                    }

                    if (j == data.Length) // If we haven't found message end finish
                    {
                        // lastCheckedIndex still points just past the previous frame, so
                        // everything from there, including this partial header, is kept for the
                        // next call.
                        break; // we're done, we don't have a full message yet
                    }

                    // Example: the bytes 2, 0, '2', 3, 'h', 'i' give i = 0, j = 3, type 0 and
                    // length text "2" from index 2, so size = 2. Since 6 > 3 + 2 the frame is
                    // complete, the body is bytes 4 and 5 ("hi"), and lastCheckedIndex becomes 6.
                    byte messageType = data[i + 1];
                    int size = 0;

                    int lengthStartIndex = i + 2;
                    // Length text that does not parse leaves size at 0, and such a frame is
                    // skipped like an empty one.
                    int.TryParse(TerminalProcessCommunicationMessage.MessageEncoding.GetString(data, lengthStartIndex, j - lengthStartIndex), out size);
                    lastCheckedIndex = j;

                    // Frames with size 0, or of type KeepAlive, invoke no callback. i moves to
                    // their End byte, and the next Start search walks over any body bytes up to
                    // the next Start byte.
                    if (size > 0)
                    {
                        // Example: header 2, 0, '5', 3 followed by only two body bytes gives
                        // data.Length 6 <= 3 + 5, so the frame is incomplete and kept from its
                        // Start byte.
                        if (data.Length <= j + size)
                        {
                            lastCheckedIndex = i; // Keep the unfinished frame from its Start byte
                            break; // we're done, we don't have a full message yet
                        }

                        if (messageType == (byte)TerminalProcessCommunicationMessage.MessageType.Message || messageType == (byte)TerminalProcessCommunicationMessage.MessageType.Control)
                        {
                            lastCheckedIndex = (j + size) + 1;
                            string message = TerminalProcessCommunicationMessage.MessageEncoding.GetString(data, j + 1, size); // Full message recived
                            // Callbacks run synchronously on the processing thread, so a slow
                            // handler delays the parsing of every later frame.
                            if (messageType == (byte)TerminalProcessCommunicationMessage.MessageType.Message && m_CallBack != null)
                            {
                                m_CallBack(Name, message);
                            }

                            if (messageType == (byte)TerminalProcessCommunicationMessage.MessageType.Control && m_ControlCallBack != null)
                            {
                                m_ControlCallBack(Name, message);

                            }
                        }
                    }
                    i = lastCheckedIndex;
                }
                catch
                {
                    throw;
                }
            }

            // Bytes before lastCheckedIndex are consumed and removed. The rest, an incomplete
            // frame or bytes after it, waits for the next chunk.
            if (m_WorkingBuffer.Count > 0)
            {
                // Remove proccesed parts
                if (data.Length == lastCheckedIndex)
                {
                    m_WorkingBuffer.Clear();
                }
                else
                {
                    m_WorkingBuffer.RemoveRange(0, lastCheckedIndex);
                }
            }
        }

        /// <summary>
        /// Closes the connector
        /// </summary>
        public void Close()
        {
            // Clearing IsAlive first makes Send refuse new messages and lets the processing thread
            // stop once the queue is empty. Each call, whether from the receive thread, a failed
            // send or the client, raises the "Connector is closing!!!" error callback.
            IsAlive = false;
            if (m_ErrorCallBack != null)
            {
                m_ErrorCallBack(Name, "Connector is closing!!!");
            }
            try
            {
                m_TcpStream.Close();
                m_TcpClient.Close();
            }
            catch (Exception ex)
            {
                if (m_ErrorCallBack != null)
                {
                    m_ErrorCallBack(Name, "Failed to close connector. Exception" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Takes the write lock because Dequeue changes the queue. Only the processing thread calls
        /// this, after GetQueueLength has reported a chunk. The loop ends as soon as EnterWriteLock
        /// returns, and the lock is then held through a 10 ms sleep before the dequeue.
        /// </summary>
        private List<byte> GetRecivedBuffer()
        {
            List<byte> returnValue = null;
            int retries = 0;
            bool lockTaken = false;
            while (!lockTaken)
            {
                try
                {
                    m_QueueLock.EnterWriteLock();
                    Thread.Sleep(10);
                    lockTaken = true;
                    retries++;
                    if (retries > 10)
                    {
                        break;
                    }
                }
                catch
                {
                    lockTaken = false;
                }
            }

            try
            {
                // On an empty queue Dequeue throws InvalidOperationException; that is reported
                // through the error callback and null is returned.
                returnValue = m_RecievedBuffers.Dequeue();
            }
            catch (Exception ex)
            {
                if (m_ErrorCallBack != null)
                {
                    m_ErrorCallBack(Name, "Failed to close connector. Exception" + ex.Message);
                }
            }
            finally
            {
                if (m_QueueLock.IsWriteLockHeld)
                {
                    m_QueueLock.ExitWriteLock();
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Called only from the receive thread. Each attempt waits up to 100 ms for the write lock,
        /// and after 100 failed attempts (about 10 s) the chunk is discarded without any callback.
        /// </summary>
        private void PutRecivedBuffer(List<byte> buffer)
        {
            int retries = 0;
            while (true)
            {
                if (m_QueueLock.TryEnterWriteLock(LOCK_TIMEOUT))
                {
                    try
                    {
                        m_RecievedBuffers.Enqueue(buffer);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, "Failed to close connector. Exception" + ex.Message);
                        }
                        break;
                    }
                    finally
                    {
                        if (m_QueueLock.IsWriteLockHeld)
                        {
                            m_QueueLock.ExitWriteLock();
                        }
                    }
                }
                else if (++retries >= LOCK_RETRIES)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A read lock lets length checks overlap one another. If the lock is not taken within 100
        /// attempts of 100 ms each, 0 is returned, which the processing loop treats as an empty
        /// queue.
        /// </summary>
        private int GetQueueLength()
        {
            int returnValue = 0;
            int retries = 0;
            while (true)
            {
                if (m_QueueLock.TryEnterReadLock(LOCK_TIMEOUT))
                {
                    try
                    {
                        returnValue = m_RecievedBuffers.Count;
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, "Failed to close connector. Exception" + ex.Message);
                        }
                        break;
                    }
                    finally
                    {
                        if (m_QueueLock.IsReadLockHeld)
                        {
                            m_QueueLock.ExitReadLock();
                        }
                    }
                }
                else if (++retries >= LOCK_RETRIES)
                {
                    break;
                }
            }
            return returnValue;
        }
        #region VARIABLES
        public const string HOST_ADDRESS = "127.0.0.1";
        const int KEEP_ALIVE_TIMEOUT_IN_MILISECONDS = 30000; // If no data is send or received in this amount of miliseconds and KeepAlive is set to true a keep alive signal will be sent
        const int RECIEVE_INTERVAL_IN_MILISECONDS = 500; // Time between recieved messages proccesed
        private const int LOCK_TIMEOUT = 100; // Time to wait for the lock
        private const int LOCK_RETRIES = 100; // Times to retry to aqcuire the lock

        private NetworkStream m_TcpStream;
        private TcpClient m_TcpClient;
        private NewConnectedCallBack m_NewConnectionCallBack;
        private MessageRecievedCallBack m_CallBack;
        private ControlCallBack m_ControlCallBack;
        private ErrorCallBack m_ErrorCallBack;
        /// <summary>
        /// Written by Send and by the receive thread, and read by KeepAlive on the receive thread.
        /// </summary>
        private DateTime m_LastSentOrRecieveTime;
        private bool m_KeepAlive;

        /// <summary>
        /// Used only by the processing thread: it holds bytes between Parse calls until they form
        /// complete frames.
        /// </summary>
        private List<byte> m_WorkingBuffer;
        /// <summary>
        /// Chunks handed from the receive thread to the processing thread; every access goes
        /// through m_QueueLock.
        /// </summary>
        private Queue<List<byte>> m_RecievedBuffers;
        private ReaderWriterLockSlim m_QueueLock;
        #endregion
    }
}
