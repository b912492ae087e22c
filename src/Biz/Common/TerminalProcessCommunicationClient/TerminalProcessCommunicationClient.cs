/*
 * Wraps one outgoing TCP connection to a terminal process. It keeps the address, port, keep-alive
 * flag and four callbacks so that each Connect call can build a fresh
 * TerminalProcessCommunicationConnector. Send does nothing until a Connect has succeeded. The
 * connector that Connect creates owns the socket, its receive and parsing threads, and every later
 * callback invocation. Close and a repeated Connect both hand shutdown to that connector.
 */
using System;
using System.Net.Sockets;
using ClassesDefinition;

namespace Biz.Common.TerminalProcessCommunicationClient
{
    public class TerminalProcessCommunicationClient
    {
        private TerminalProcessCommunicationConnector m_Connector;
        private TerminalProcessCommunicationConnector.MessageRecievedCallBack m_MessageCallback;
        private TerminalProcessCommunicationConnector.NewConnectedCallBack m_NewConnectedCallBack;
        private TerminalProcessCommunicationConnector.ControlCallBack m_ControlCallBack;
        private TerminalProcessCommunicationConnector.ErrorCallBack m_ErrorCallBack;
        private bool m_KeepAlive;
        private int m_Port;
        private string m_Address;
        /// <summary>
        /// Set to true only after a connector is built. The connector never clears it when it
        /// closes itself, so Send can still forward to a connector that then ignores the call.
        /// </summary>
        private bool m_IsConnected;

        /// <summary>
        /// Copied from the connector after a successful connect, so it is null until the first
        /// success.
        /// </summary>
        public string Name { get; private set; }

        public TerminalProcessCommunicationClient
            (int port, TerminalProcessCommunicationConnector.MessageRecievedCallBack messageCallback,
            TerminalProcessCommunicationConnector.NewConnectedCallBack newConnectionCallBack,
            TerminalProcessCommunicationConnector.ControlCallBack controlCallBack,
            TerminalProcessCommunicationConnector.ErrorCallBack errorCallBack, bool keepAlive = false,
            string address = TerminalProcessCommunicationConnector.HOST_ADDRESS)
        {
            m_MessageCallback = messageCallback;
            m_NewConnectedCallBack = newConnectionCallBack;
            m_ControlCallBack = controlCallBack;
            m_ErrorCallBack = errorCallBack;
            m_KeepAlive = keepAlive;
            m_Port = port;
            m_Address = address;

        }

        public void Connect()
        {
            m_IsConnected = false;
            if (m_Connector != null)
            {
                // A reconnect closes the earlier connection before replacing it.
                m_Connector.Close();
                m_Connector = null;
            }
            TcpClient connection = null;
            try
            {
                //Connect to the terminal process
                connection = new TcpClient(m_Address, m_Port);

                // Create the connector - this is the actual object that handles the sending and receiving, while 'connection' is only the TCP connection to the terminal process
                m_Connector = new TerminalProcessCommunicationConnector(connection,
                    m_MessageCallback,
                    m_NewConnectedCallBack,
                    m_ControlCallBack,
                    m_ErrorCallBack,
                    m_KeepAlive);
                // Setting this before the new-connection callback means a handler that calls Send
                // from inside that callback reaches the connector.
                m_IsConnected = true;
                m_Connector.SendNewConnectionToCallBack();
                Name = m_Connector.Name;
            }
            catch (Exception ex)
            {
                if (m_ErrorCallBack != null)
                {
                    // On a failed first attempt Name is still null here; on a later attempt it
                    // still holds the previous connector's name.
                    m_ErrorCallBack(Name, ex.ToString());
                }

                m_IsConnected = false;
                // If the connector was built, closing it also closes the TcpClient; otherwise only
                // the raw socket is closed. Either way m_Connector keeps whatever was assigned.
                if (m_Connector != null)
                {
                    m_Connector.Close();
                }
                else if (connection != null)
                {
                    connection.Client.Close();
                }
            }
        }

        public void Send(string message)
        {
            if (m_IsConnected)
            {
                // The connector's true/false result is discarded, so a failed send is reported
                // only through the error callback.
                m_Connector.Send(message);
            }
        }

        public void Close()
        {
            if (m_Connector != null)
            {
                // Does not reset m_IsConnected, so later Send calls still reach the closed
                // connector, which drops them because its IsAlive is false.
                m_Connector.Close();
            }
        }
    }
}
