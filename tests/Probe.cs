using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Syvara.PcRemote.Tests
{
    /// <summary>Reaches the program's private parts the way its own events do, and waits on its message loop.</summary>
    static class Probe
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object owner, string name) { return (T)owner.GetType().GetField(name, Members).GetValue(owner); }
        public static void Set(object owner, string name, object value) { owner.GetType().GetField(name, Members).SetValue(owner, value); }
        public static object Call(object owner, string name, params object[] args) { return owner.GetType().GetMethod(name, Members).Invoke(owner, args); }

        /// <summary>Pumps the message loop until the condition holds; false after 15 s.</summary>
        public static bool Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            while (!condition()) { if (DateTime.UtcNow > end) return false; Application.DoEvents(); Thread.Sleep(20); }
            return true;
        }

        /// <summary>
        /// Runs the action once on the first shown form that matches, from inside its modal loop.
        /// What it throws is kept for Rethrow, so a failure cannot leave a dialog open.
        /// </summary>
        public static void WhenShown(Func<Form, bool> match, Action<Form> action)
        {
            EventHandler idle = null;
            idle = delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null) return;
                Application.Idle -= idle;
                try { action(form); } catch (Exception error) { failure = error; form.Close(); }
            };
            Application.Idle += idle;
        }

        static Exception failure;
        public static void Rethrow() { Exception error = failure; failure = null; if (error != null) throw error; }

        public static Control Find(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Text == text) return child;
                Control found = Find(child, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A shown main window whose server listens on 127.0.0.1, chosen as a user chooses a network.</summary>
        public static MainForm Window()
        {
            MainForm form = new MainForm();
            form.Show();
            Get<List<IPAddress>>(form, "addresses").Add(IPAddress.Loopback);
            NeonCombo networks = Get<NeonCombo>(form, "networks");
            networks.Items.Add("lo · 127.0.0.1");
            networks.SelectedIndex = networks.Items.Count - 1;
            // Started without a private address, the window disabled sharing; with one it stays enabled.
            Get<NeonButton>(form, "start").Enabled = true;
            Application.DoEvents();
            return form;
        }

        public static RemoteServer Server(MainForm form) { return Get<RemoteServer>(form, "server"); }

        /// <summary>A phone that connects with the link's certificate pin and sends hello with the key.</summary>
        public static SslStream Hello(string link, string key)
        {
            SslStream phone = Phone.Connect(link);
            Dictionary<string, object> hello = Wire.Message("hello");
            hello["key"] = key;
            Wire.Write(phone, hello);
            return phone;
        }

        public static SslStream Pair(string link)
        {
            SslStream phone = Hello(link, Phone.Query(link, "key"));
            if (Reply(phone) != "ready") throw new InvalidOperationException("not paired");
            return phone;
        }

        public static string Reply(Stream phone) { return Wire.Text(Wire.Read(phone, int.MaxValue), "type", 16); }

        public static Dictionary<string, object> Pull(Stream phone)
        {
            Wire.Write(phone, Wire.Message("pull"));
            return Wire.Read(phone, int.MaxValue);
        }

        public static void Caption(Stream phone, int seq, string text, string color = "#A3F3B4")
        {
            Dictionary<string, object> caption = Wire.Message("caption");
            caption["seq"] = seq; caption["text"] = text; caption["ttl"] = 4000; caption["size"] = 30; caption["position"] = 70; caption["color"] = color;
            Wire.Write(phone, caption);
        }

        /// <summary>A ping answered means that the server has read all that was sent before it.</summary>
        public static void Ping(Stream phone)
        {
            Wire.Write(phone, Wire.Message("ping"));
            if (Reply(phone) != "pong") throw new InvalidOperationException("no pong");
        }
    }
}
