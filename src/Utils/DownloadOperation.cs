/*
 * Tracks one named download's UnityWebRequest, destination, status text and state, with a one-time
 * Abort that marks it failed.
 */
using UnityEngine.Networking;

namespace Launcher.Utils
{
	public class DownloadOperation
	{
		public string Name
		{
			get { return name; }
		}

		public DownloadState State { get; set; }
		public string Text { get; set; }
		public string Destination { get; set; }

		public string VersionString { get; set; }

		public UnityWebRequest WebRequest { get; set; }

		public bool IsDone
		{
			// Aborted downloads also count as done, since Abort sets Error.
			get { return State == DownloadState.Success || State == DownloadState.Error; }
		}

		public DownloadOperation(string name)
		{
			this.name = name;
		}

		private readonly string name;
		
		private bool hasBeenAborted;

		public void Abort()
		{
			// Later calls, or calls before a request is set, do nothing.
			if (this.hasBeenAborted || this.WebRequest == null)
			{
				return;
			}
			this.hasBeenAborted = true;
			
			UnityEngine.Debug.Log(("Aborting " + this.name + " download!").C(C.Red));

			this.WebRequest.Abort();
			this.Text = "Aborted";
			this.State = DownloadState.Error;
		} 
	}
}
