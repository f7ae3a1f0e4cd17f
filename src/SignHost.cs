using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;

namespace renviNex
{
    public class SignHost
    {
        public IDisposable client;

        public void Start()
        {
            client = WebApp.Start<Startup>(url: BaseAddress);
            clients.Add(client);
        }

        public void Start(string newurl)
        {
            try
            {
                if (newurl != BaseAddress)
                {

                    clients.Add(WebApp.Start<Startup>(url: newurl));
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
        }

        public void Stop()
        {
            if (client != null)
                client.Dispose();

            foreach (var item in clients)
            {
                if (item != null)
                {
                    item.Dispose();
                }
            }
            // A new list replaces the disposed listeners, so a later Start begins with an empty
            // list.
            clients = new List<IDisposable>();
        }

        private readonly string BaseAddress = "http://localhost:32036/";
        public List<IDisposable> clients = new List<IDisposable>();
    }
}
