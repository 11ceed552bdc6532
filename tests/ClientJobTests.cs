/*
 * Drives each client job over TLS as the server would, and checks the replies, stored files,
 * registry values and helper processes. xUnit shares one ClientFixture, and so one client process,
 * across all tests in the class. Because the test order is not fixed, each test's constructor
 * waits until the client reports CLIENTAVAILABLE again. Signing tests open a session connection
 * with StartSession, which sends PUSHPDF and then PROCEEDFORSIGNING. ReceiveSignedDocument reads
 * the returned document and sends the success receipt. Requests on a second connection during a
 * session are answered on both connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using elmeLor.Stubs;
using Xunit;

namespace elmeLor.Tests
{
    /// <summary>
    /// Each job of the client, driven as the server drives it.
    /// </summary>
    public class ClientJobTests : IClassFixture<ClientFixture>
    {
        private readonly ClientFixture _client;

        public ClientJobTests(ClientFixture client)
        {
            _client = client;
            // xUnit builds a new instance for every test, so this waits until a session left by
            // the previous test has ended.
            ClientFixture.WaitFor(() => Request("1", "status") == "CLIENTAVAILABLE");
        }

        private string Request(string type, string body)
        {
            // Each request uses its own connection and reads exactly one reply before closing.
            using (ClientConnection connection = _client.Connect())
            {
                connection.Send(type, body);
                return connection.ReceiveText();
            }
        }

        private byte[] Sample(string name)
        {
            return File.ReadAllBytes(Path.Combine(_client.Samples, name));
        }

        /// <summary>
        /// PUSHPDF then PROCEEDFORSIGNING on a new connection; the Signer stand-in plays the action.
        /// </summary>
        private ClientConnection StartSession(string pdfName, string clientAction)
        {
            ClientConnection session = _client.Connect();
            // Type 2 is PUSHPDF. The client action is what the Signer program plays, either a
            // result word or anything else to hold the session open.
            session.Send("2", ServerStandIn.PushPdfBody(clientAction, pdfName, "test-server", Sample("sample.xml"), Sample("sample.pdf")));
            Assert.Equal("Received PDF file " + pdfName + " of length " + Sample("sample.pdf").Length, session.ReceiveText());
            // Type 3, PROCEEDFORSIGNING, names the pushed PDF and starts the Signer.
            session.Send("3", pdfName);
            return session;
        }

        private void ReceiveSignedDocument(ClientConnection session, string pdfName)
        {
            byte[] parameters, pdf;
            // The message must begin with "name.pdf~", and the PDF must come back byte for byte as
            // it was pushed.
            Assert.True(ServerStandIn.TryReadDocument(session.Receive(), pdfName, out parameters, out pdf));
            Assert.Equal(Sample("sample.pdf"), pdf);
            XmlDocument schema = new XmlDocument();
            schema.Load(new MemoryStream(parameters));
            // The parameter schema the client returns must carry the document's name and its size
            // in bytes.
            Assert.Equal(pdfName, schema.SelectSingleNode("ixsaLiaProServer/PDFName").InnerText);
            Assert.Equal(pdf.Length.ToString(), schema.SelectSingleNode("ixsaLiaProServer/PDFSize").InnerText);
            // Type 7 is the success receipt. The client confirms it with RECEIPTRECEIVEDSUCCESS.
            session.Send("7", pdfName);
            Assert.Equal("RECEIPTRECEIVEDSUCCESS", session.ReceiveText());
        }

        /// <summary>
        /// A request on a second connection during a session is answered there and on the session's.
        /// </summary>
        private void AssertAnsweredOnBoth(ClientConnection session, string type, string expected)
        {
            // The request body repeats the type, for example "SAVESIGNEDDOC". The reply is
            // expected on the new connection and is also pushed on the session's connection.
            Assert.Equal(expected, Request(type, type));
            Assert.Equal(expected, session.ReceiveText());
        }

        private static bool SignerRuns()
        {
            return Process.GetProcessesByName("ixsaLia Signer").Length > 0;
        }

        [Fact]
        public void DiscoveryIsAnsweredWithAddressPortAndName()
        {
            // The answer is expected as five colon-separated fields: IXSALIA, a non-empty address,
            // the port, a non-empty name and "3".
            string[] answer = ServerStandIn.Discover("localhost", 10000).Split(':');
            Assert.Equal("IXSALIA", answer[0]);
            Assert.NotEmpty(answer[1]);
            Assert.Equal(ClientFixture.Port.ToString(), answer[2]);
            Assert.NotEmpty(answer[3]);
            Assert.Equal("3", answer[4]);
        }

        /// <summary>
        /// Only the right ID with body "status" is available. A wrong ID fails authentication,
        /// while an empty body or the unknown type 9 gives ERRUNKNOWN.
        /// </summary>
        [Theory]
        [InlineData("1", ClientFixture.AuthId, "status", "CLIENTAVAILABLE")]
        [InlineData("1", "wrong-id", "status", "ERRAUTHFAILED")]
        [InlineData("1", ClientFixture.AuthId, "", "ERRUNKNOWN")]
        [InlineData("9", ClientFixture.AuthId, "status", "ERRUNKNOWN")]
        public void ClientStatusChecksTheRequest(string type, string authId, string body, string expected)
        {
            using (ClientConnection connection = new ClientConnection("localhost", ClientFixture.Port, authId, 60000))
            {
                connection.Send(type, body);
                Assert.Equal(expected, connection.ReceiveText());
            }
        }

        [Fact]
        public void PushedPdfIsStoredAndAnotherServerIsToldBusy()
        {
            using (ClientConnection session = _client.Connect())
            {
                // The umlaut checks UTF-8 names. The action is DONE, but no PROCEEDFORSIGNING is
                // sent, so no Signer starts.
                session.Send("2", ServerStandIn.PushPdfBody("DONE", "prüfung.pdf", "test-server", Sample("sample.xml"), Sample("sample.pdf")));
                Assert.Equal("Received PDF file prüfung.pdf of length " + Sample("sample.pdf").Length, session.ReceiveText());
                // Files are stored under the data folder in a folder named after the PDF without
                // its extension. The parameter file is saved as name.xml next to a
                // ParameterSchema.xml.
                string folder = Path.Combine(ClientFixture.DataFolder, "prüfung");
                Assert.Equal(Sample("sample.pdf"), File.ReadAllBytes(Path.Combine(folder, "prüfung.pdf")));
                Assert.Equal(Sample("sample.xml"), File.ReadAllBytes(Path.Combine(folder, "prüfung.xml")));
                Assert.True(File.Exists(Path.Combine(folder, "ParameterSchema.xml")));

                // A pushed document alone makes the client busy for other connections.
                Assert.Equal("CLIENTBUSY", Request("1", "status"));
            }
        }

        [Fact]
        public void DoneReturnsTheDocumentAndTakesTheReceipt()
        {
            using (ClientConnection session = StartSession("done.pdf", "DONE"))
            {
                ReceiveSignedDocument(session, "done.pdf");
            }
        }

        [Fact]
        public void CancelIsReportedToTheServer()
        {
            using (ClientConnection session = StartSession("cancel.pdf", "CANCEL"))
            {
                // The report is the PDF name without ".pdf", then "~SIGNCANCELLED".
                Assert.Equal("cancel~SIGNCANCELLED", session.ReceiveText());
            }
        }

        [Fact]
        public void SaveDuringSessionSendsTheDocument()
        {
            // HOLD is no result word, so the Signer keeps the session open and waits for commands.
            using (ClientConnection session = StartSession("save.pdf", "HOLD"))
            {
                // Commands are only sent once the Signer process exists.
                ClientFixture.WaitFor(SignerRuns);
                Assert.Equal("CLIENTBUSY", Request("1", "status"));
                AssertAnsweredOnBoth(session, "SAVESIGNEDDOC", "SAVESIGNEDDOCSUCCESS");
                ReceiveSignedDocument(session, "save.pdf");
            }
            // SAVESIGNEDDOC does not end the Signer, so a session is still running and terminate
            // succeeds.
            Assert.Equal("TERMINATESIGNINGSESSIONSUCCESS", Request("4", "terminate"));
        }

        [Fact]
        public void ResumeKeepsTheSessionAndCloseEndsIt()
        {
            using (ClientConnection session = StartSession("close.pdf", "HOLD"))
            {
                ClientFixture.WaitFor(SignerRuns);
                AssertAnsweredOnBoth(session, "RESUMESIGNINGSESSION", "RESUMESIGNINGSESSIONSUCCESS");
                // Resume must leave the Signer running. Close makes it report DONE and exit, which
                // returns the document.
                Assert.True(SignerRuns());
                AssertAnsweredOnBoth(session, "CLOSESIGNINGSESSION", "CLOSESIGNINGSESSIONSUCCESS");
                ReceiveSignedDocument(session, "close.pdf");
            }
            ClientFixture.WaitFor(() => !SignerRuns());
        }

        [Fact]
        public void TerminateEndsTheSigningSessionOnlyWhenOneRuns()
        {
            using (ClientConnection session = StartSession("terminate.pdf", "HOLD"))
            {
                ClientFixture.WaitFor(SignerRuns);
                // A terminate from a connection with the wrong ID is answered CLIENTBUSY, and the
                // Signer must keep running.
                using (ClientConnection otherId = new ClientConnection("localhost", ClientFixture.Port, "wrong-id", 60000))
                {
                    otherId.Send("4", "terminate");
                    Assert.Equal("CLIENTBUSY", otherId.ReceiveText());
                }
                Assert.True(SignerRuns());
                AssertAnsweredOnBoth(session, "4", "TERMINATESIGNINGSESSIONSUCCESS");
                // The Signer is expected to be gone by the time the terminate answer arrives.
                Assert.False(SignerRuns());
            }
            Assert.Equal("SIGNSESSIONNOTRUNNING", Request("4", "terminate"));
        }

        [Fact]
        public void HomeScreenIsSetUpAndTerminated()
        {
            string files = Path.Combine(_client.Root, "upload");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "a.png"), "first image");
            File.WriteAllText(Path.Combine(files, "bär.png"), "second image");
            // The arguments are scroll bar option "1", an empty width, display type "1", time span
            // "0", an empty password, two files and video bar option '0'.
            byte[] body = ServerStandIn.HomeScreenBody("1", "", "1", "0", "", new[] { Path.Combine(files, "a.png"), Path.Combine(files, "bär.png") }, '0');
            using (ClientConnection connection = _client.Connect())
            {
                connection.Send("5", body);
                Assert.Equal("SETUPHOMESCREENSUCCESS", connection.ReceiveText());
            }
            // Uploaded files are copied into the image folder under their own names.
            Assert.Equal("first image", File.ReadAllText(Path.Combine(_client.ImagePath, "a.png")));
            Assert.Equal("second image", File.ReadAllText(Path.Combine(_client.ImagePath, "bär.png")));
            // Mono writes the registry with a delay, so this waits. The name and type attributes
            // of a value are separated by a newline.
            ClientFixture.WaitFor(() => File.ReadAllText(_client.UserSettings).Contains("name=\"Display-Type\"\ntype=\"string\">1<"));
            Assert.Contains("name=\"Display-Video-Bar\"\ntype=\"string\">0<", File.ReadAllText(_client.UserSettings));
            ClientFixture.WaitFor(() => Process.GetProcessesByName("ixsaLiaProClientHomeScreen").Length > 0);

            // Type 6 ends the home screen process before answering. A second request finds no home
            // screen running.
            Assert.Equal("TERMINATEHOMESCREENSUCCESS", Request("6", "terminate home screen"));
            Assert.Empty(Process.GetProcessesByName("ixsaLiaProClientHomeScreen"));
            Assert.Equal("HOMESCREENNOTRUNNING", Request("6", "terminate home screen"));
        }

        [Fact]
        public void FirstStartWritesDefaultsAndKeepsSetValues()
        {
            string password;
            using (SHA256 sha256 = SHA256.Create())
            {
                // The expected Password is the Base64 of the SHA-256 hash of the UTF-8 default
                // word.
                password = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes("pdocsigner")));
            }
            // These values come from the snapshot taken at start, because
            // HomeScreenIsSetUpAndTerminated may already have changed Display-Type to 1.
            // ScrollBarOption must remain the 1 that the fixture wrote.
            Assert.Contains("name=\"Display-Type\"\ntype=\"string\">2<", _client.UserSettingsAtStart);
            Assert.Contains("name=\"Password\"\ntype=\"string\">" + password + "<", _client.UserSettingsAtStart);
            Assert.Contains("name=\"TimeSpan\"\ntype=\"string\">5000<", _client.UserSettingsAtStart);
            Assert.Contains("name=\"ScrollBarOption\"\ntype=\"string\">1<", _client.UserSettingsAtStart);
        }
    }
}
