/*
 * Serves each client connection on its own thread. It reads one pipe-separated command line, runs
 * the matching invoice operation synchronously, writes the result lines back over the same stream
 * and closes the connection. Each connection takes a number from a shared counter, and that number
 * prefixes its console, log and reply lines. Syslog appends timestamped lines to daily log files
 * and is called without awaiting.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using InKsef2;
using System.Net.Sockets;
using System.Threading;
using InKsef2.Models;
using System.Globalization;

using System.IO;
using System.Text.Json;

namespace InKsef2
{
    class Polaczenie
    {
        TcpClient cnxn;
        public string polac { get; set; }
        public int polacn { get; set; }
        /// <summary>
        /// This is a Polish culture with "." as the decimal separator and no group separator, so
        /// 1234.5 formats as "1234.5" rather than "1 234,5".
        /// </summary>
        private CultureInfo _CultureInfoForCommunication = new CultureInfo("pl-PL");

        internal Polaczenie(TcpClient cnxn)
        {
            this._CultureInfoForCommunication.NumberFormat.NumberDecimalSeparator = ".";
            this._CultureInfoForCommunication.NumberFormat.NumberGroupSeparator = "";
            this.cnxn = cnxn;
            // The constructor returns as soon as the thread starts. Run then owns the connection
            // until its finally block closes it.
            Thread t = new Thread(Run);
            t.Start();
        }
        public void Run()
        {
            string sotecid = "";
            string wid = "";

            // Interlocked keeps the numbers unique when several connection threads start at once.
            polacn = Interlocked.Increment(ref Ksef.polaczenie);
               
            polac = polacn.ToString() + "|";
           
            Console.WriteLine($"{polac}Ksef.polaczenie + {DateTime.Now} start IP:{cnxn.Client.RemoteEndPoint}");

            // Get a stream object for reading and writing

            string today = "F?m?";


            StreamReader sot = new StreamReader(cnxn.GetStream(), Encoding.GetEncoding(1250), false, 16384);
            StreamWriter st = new StreamWriter(cnxn.GetStream(), Encoding.GetEncoding(1250), 16384);


            try
            {

                // AutoFlush makes each WriteLine reach the client at once instead of waiting in
                // the 16384-byte buffer.
                st.AutoFlush = true;

                // Only one line is read per connection, and it needs at least three '|'
                // separators, as in "GetFakts|a|b|c". With fewer separators, or with a null line
                // at the end of the stream, the indexing below throws and the catch reports the
                // error to the client. The appended spaces add no fields.
                String listnewitem = sot.ReadLine() + "          ";
                Console.WriteLine("Proc:" + polac + DateTime.Now.ToString() + " Komenda: " + listnewitem);
				_ = Syslog("Proc:" + polac + DateTime.Now.ToString() + " Komenda: " + listnewitem);
                string skom = listnewitem.Split('|')[0];
                string s = listnewitem.Split("|")[1];
                string ss = listnewitem.Split("|")[2];
                string ss2 = listnewitem.Split("|")[3];

                // These branches are separate if statements, not else-if. A command that matches
                // none of them gets no reply before the connection closes.
                if (skom == "GetFakts")
                {
					Console.WriteLine(skom);
					KsefCode2 kd = new KsefCode2(polacn);
					
					int ch = StringExtensions.ToInt(listnewitem.Split("|")[2]);
					int ct = StringExtensions.ToInt(listnewitem.Split("|")[3]);

					var ffpb = kd.PobierzFaktury(1, ch, ct).GetAwaiter().GetResult();

					st.WriteLine(ffpb.Status.Description);
					if (ffpb.Status.Details != null)
					{
						st.WriteLine(string.Join(", ", ffpb.Status.Details));
					}
					if (ffpb.Status.Code == 200)
					{
						st.WriteLine(polac + "OK| " + ffpb.Status.Description + " ");

                        // Success and failure are both logged with error set to true, so both go
                        // to the ksefERROR file.
                        _ = Syslog($"{polac}ok|{ffpb.Status.Code}|{ffpb.Status.Description}" + "\r\n", true);
					}
					else
					{
						st.WriteLine($"{polac}error|{ffpb.Status.Code}|{ffpb.Status.Description}");
                        _ = Syslog($"{polac}error|{ffpb.Status.Code}|{ffpb.Status.Description}" + "\r\n", true);
					}
				}
				if (skom == "SendFakt")
				{
					Console.WriteLine(polac + "SendFakt Start");
					Ksef p= new Ksef() ;
					p.Start().GetAwaiter().GetResult();
					st.WriteLine($"2ewwrwrr");
				}
				// OffLine runs only when the third field is exactly "o". It passes on the second
				// field and the number parsed from the fourth field.
				if (skom == "OffLine" && ss == "o")
				{
                    Console.WriteLine(polac + skom);
					KsefCode2 kd = new KsefCode2(polacn);
					var ffpwz = kd.WyslijFaktureOffLine(s, StringExtensions.ToInt(listnewitem.Split("|")[3])).GetAwaiter().GetResult();
					if (ffpwz.Status.Code != 200)
					{
                        st.WriteLine(polac + "error|" + ffpwz.Status.Description);
					}
					else
					{
                        st.WriteLine(polac + "OK|" + ffpwz.Status.Description);
					}
				}
				if (skom == "SendFaktId")
				{
					if ((ss == "D") || (ss == "F"))
					{
						EFaktura ef = new EFaktura();
						// The D and F variants build the invoice XML instead of sending it. Any
						// errors are written and logged first, and then the produced invoice text
						// is written in every case.
						var ff = ef.RobEFaktureXml(s, ss, StringExtensions.ToInt0(ss2), true).GetAwaiter().GetResult();
						if (ff.Errors.Count > 0)
						{
							st.WriteLine(polac + "error|" + string.Join("'", ff.Errors) + "\r\n");
						
                            _= Syslog(polac + "error|"+string.Join("'", ff.Errors)+ "\r\n", true);
						
						}
						st.WriteLine(ff.Faktura + "\r\n");

					}
				}

				// This condition excludes exactly the D and F case above, so a SendFaktId line
				// runs exactly one of the two branches.
				if (skom == "SendFaktId" && ss != "D" && ss != "F")
				{
					Console.WriteLine("SendFaktId");
					KsefCode2 kd = new KsefCode2(polacn);
					var ff = kd.WyslijFakture(s, ss, ss2).GetAwaiter().GetResult();
					string ws;
					ws = "";
					// Results for all entries are gathered into one string, one line per entry,
					// and sent with a single WriteLine.
					foreach (var sessionInvoice in ff)
					{
						if (sessionInvoice.Status != null)
							if (sessionInvoice.Status.Details != null)
							{
							     ws = ws + string.Join(", ", sessionInvoice.Status.Details) + "\r\n";
							}

						try
						{
							// A null Status makes this read throw. The catch appends the exception
							// message, so the remaining entries are still reported.
							if (sessionInvoice.Status.Code == 200)
							{
							     ws = ws + $"{polac}OK| {sessionInvoice.ReferenceNumber} | {sessionInvoice.KsefNumber} | {sessionInvoice.InvoiceNumber}" + "\r\n";
							}
							else
							{
								ws = ws + $"{polac}error|{sessionInvoice.Status.Code}|{sessionInvoice.Status.Description}" + "\r\n";
							}
						}
						catch (Exception ex)
						{
							ws = ws + ex.Message + "\r\n";
						}
					}
					st.WriteLine(ws);
				}
				if (skom == "GetFakt")
				{
					Console.WriteLine(skom);
					KsefCode2 kd = new KsefCode2(polacn);

					var ffpb = kd.PobierzFakture(StringExtensions.ToInt(listnewitem.Split("|")[3])).GetAwaiter().GetResult();
					st.WriteLine(ffpb.Status.Description);
					if (ffpb.Status.Details != null)
					{
						st.WriteLine(string.Join(", ", ffpb.Status.Details));
					}
					if (ffpb.Status.Code == 200)
					{
						st.WriteLine(polac + "OK| " + JsonSerializer.Serialize(ffpb.Invoices) + " ");
					}
					else
					{
						st.WriteLine($"{polac}error|{ffpb.Status.Code}|{ffpb.Status.Description}");
					}
				}
			}
            catch (Exception f)
            {

                Console.WriteLine(polacn.ToString() + "| " + DateTime.Now.ToString() + ":" + today + "A:" + sotecid + ", P:" + wid + ":Połączenie zostało zerwane !!! " + f.ToString());
                // The client may already be gone, so a failed write of the error is ignored.
                try
                {
                    st.WriteLine(polac+"error|Połączenie zostało zerwane !!! " + f.ToString());
                }
                catch
                {

                }

            }
            finally
            {

                Console.WriteLine(polacn.ToString() + "| " + DateTime.Now.ToString() + ":" + today + "A:" + sotecid + ", P:" + wid + ":Połączenie zamknięte");
                // The connection is closed on every path: after success, after an error, or after
                // an unmatched command.
                cnxn.Close();


            }
        }

        /// <summary>
        /// Writes to kseflog_yyyyMM\ksefyyyyMMdd.log under the application directory, or to
        /// ksefERRORyyyyMMdd.log in the same monthly folder when error is true. Each line starts
        /// with the time as HH:mm:ss.
        /// </summary>
        public static async Task Syslog(string tekst, bool error = false)
        {
            tekst = DateTime.Now.ToString("HH:mm:ss") + "|" + tekst;
            Console.WriteLine(tekst);
			string pathCurDir = System.IO.Path.GetDirectoryName(AppContext.BaseDirectory)!;
			var s1 = pathCurDir + "\\kseflog_" + DateTime.Now.ToString("yyyyMM");
			var s = s1 + "\\ksef" + DateTime.Now.ToString("yyyyMMdd") + ".log";

			if (error)
			{
				s = s1 + "\\ksefERROR" + DateTime.Now.ToString("yyyyMMdd") + ".log";
			}
            Directory.CreateDirectory(s1);
			
			// Makes up to ten attempts with 100 ms pauses, which covers another thread holding the
			// file open. After ten failures the line is dropped silently.
			for (int retry = 0; retry < 10; retry++)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(s, true))
                    {
                        sw.WriteLine(tekst);
                        break;
                    }
                }
                catch
                {
                  await  Task.Delay(100); // krótkie opóźnienie między próbami
                }
            }
        }


    }
}
