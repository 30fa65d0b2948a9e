using System;
using System.Threading.Tasks;
using DordaTra.SyncTargets;

namespace DordaTra {
	/// <summary>
	/// The start: a full sync, then the source's changes about once a second until a line is read
	/// from the console or the input ends.
	/// </summary>
	public static class Program {
		public static int Main(string[] args) {
			if (args.Length != 3) {
				Console.WriteLine("Usage: DordaTra <configuration.ini> <source-uri> <destination-uri>");
				return 1;
			}

			IniFile configuration = new IniFile(args[0]);
			ISyncTarget source = SyncTarget.Get(configuration, true, new Uri(args[1]));
			ISyncTarget destination = SyncTarget.Get(configuration, false, new Uri(args[2]));
			Console.WriteLine("Syncing {0} to {1}", source.GetName(), destination.GetName());
			source.Connect();
			destination.Connect();

			Synchronizer synchronizer = new Synchronizer(source, destination);
			synchronizer.ItemSynced += (sender, e) => Console.WriteLine("{0} {1}{2}", e.ChangeType, e.Item,
				e.Success || e.ChangeType == SyncItemChange.ChangeType.Loading ? "" : " failed");
			synchronizer.Sync();

			Task<string> input = Task.Run(() => Console.ReadLine());
			while (!input.Wait(1000))
				synchronizer.ApplyChanges();
			synchronizer.ApplyChanges();

			source.Disconnect();
			destination.Disconnect();
			return 0;
		}
	}
}
