/*
 * Runs one invoice download outside the TCP server for the fixed identifier 999 and prints the
 * resulting status, any details and an OK or error line to the console.
 */
using System;
using System.Linq;
using InKsef2;
using System.Net.Sockets;
using InKsef2.Models;

namespace InKsef2
{
    public class Lokalne
    {
        public Lokalne()
        {
            Console.WriteLine("Proc: Lokalne " + DateTime.Now.ToString() + " Lokalne pobieranie");
            const int sotecid = 999;
            KsefCode2 kd = new KsefCode2(sotecid);


            int ch = -5;
            int ct = 1;

            // This blocks until the download finishes. Nothing here catches an exception from it,
            // so the exception leaves the constructor.
            var ffpwz = kd.PobierzFaktury(1, ch, ct).GetAwaiter().GetResult();
             
            Console.WriteLine("Proc: Lokalne " + DateTime.Now.ToString() + " " + ffpwz.Status.Description);
            if (ffpwz.Status.Details != null)
            {
                Console.WriteLine("Proc: Lokalne " + DateTime.Now.ToString() + " " +  string.Join(", ", ffpwz.Status.Details));
            }
            // Only code 200 counts as success.
            if (ffpwz.Status.Code == 200)
            {
                Console.WriteLine("Proc: Lokalne " + DateTime.Now.ToString() + sotecid + "OK| " + ffpwz.Status.Description + " ");
            }
            else
            {
				Console.WriteLine("Proc: Lokalne " + DateTime.Now.ToString() + sotecid + "error|" + ffpwz.Status.Code + "|" + ffpwz.Status.Description);
			}
        
    }
}
}
