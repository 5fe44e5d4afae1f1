/*
 * Holds the single shared progress record for an update. Worker code changes it only through Set,
 * which applies the change under a lock, refreshes a smoothed download speed and then raises
 * Changed outside the lock. Readers take copies via Snapshot. Reset returns everything to idle,
 * Fail switches to the error phase, and Abort is a separate flag used for cooperative
 * cancellation.
 */
using System;

namespace PelnoVio.Launcher4 {
	/// <summary>Снимок состояния (потокобезопасно через UpdateStatus).</summary>
	public class StatusSnapshot {
		public Phase Phase;
		public string Message = "";
		public string CurrentFile = "";
		public long FileDone, FileTotal;
		public long TotalDone, TotalTotal;
		public int FilesDone, FilesTotal;
		public double Speed;           // байт/с
		public string ErrorText = "";
		public string ErrorHint = "";
		public DateTime StartedUtc = DateTime.UtcNow;

		/// <summary>
		/// When the file size is unknown, the fraction is 1.0 only in the Ready phase, so a
		/// finished state shows a full bar; otherwise it is 0. Both fractions are capped at 1.0, so
		/// 120 of 100 bytes gives 1.0.
		/// </summary>
		public double FileFraction { get { return FileTotal > 0 ? Math.Min(1.0, (double)FileDone / FileTotal) : (Phase == Phase.Ready ? 1.0 : 0.0); } }
		public double TotalFraction { get { return TotalTotal > 0 ? Math.Min(1.0, (double)TotalDone / TotalTotal) : 0.0; } }

		public StatusSnapshot Clone() {
			// Snapshot returns this copy, taken under the lock, so callers never hold the live
			// shared instance.
			return new StatusSnapshot { Phase = Phase, Message = Message, CurrentFile = CurrentFile, FileDone = FileDone, FileTotal = FileTotal, TotalDone = TotalDone, TotalTotal = TotalTotal, FilesDone = FilesDone, FilesTotal = FilesTotal, Speed = Speed, ErrorText = ErrorText, ErrorHint = ErrorHint, StartedUtc = StartedUtc };
		}
	}

	/// <summary>Потокобезопасное единое состояние обновления для GUI. Изменения рассылаются подписчику, опросом можно не пользоваться.</summary>
	public class UpdateStatus {
		private readonly object _sync = new object();
		private readonly StatusSnapshot _s = new StatusSnapshot();
		private DateTime _speedTime = DateTime.UtcNow;
		private long _speedBytes;
		private double _speed;

		/// <summary>Вызывается при каждом изменении; может прилетать из фонового потока.</summary>
		public event Action Changed;

		public volatile bool Abort;   // кооперативная отмена; читается в потоке downloader'а без локов

		public void Set(Action<StatusSnapshot> mutate) {
			lock (_sync) {
				mutate(_s);
				DateTime now = DateTime.UtcNow;
				double dt = (now - _speedTime).TotalSeconds;
				// Speed is recomputed at most every 0.4 s. For example, 2 000 000 new bytes over
				// 0.5 s gives 4 000 000 B/s, which is blended as 60% of the old value plus 40% of
				// the new once a previous value exists. Outside Downloading the speed is forced to
				// 0.
				if (dt >= 0.4) {
					long delta = _s.TotalDone - _speedBytes;
					double inst = delta / dt;
					_speed = _speed > 0 ? _speed * 0.6 + inst * 0.4 : inst;
					if (_s.Phase != Phase.Downloading) _speed = 0;
					_speedTime = now; _speedBytes = _s.TotalDone;
					_s.Speed = _speed;
				}
			}
			// The handler is copied to a local and invoked after the lock is released, and its
			// exceptions are swallowed so they cannot break the thread that called Set.
			Action ch = Changed;
			if (ch != null) { try { ch(); } catch { } }
		}

		public StatusSnapshot Snapshot() { lock (_sync) return _s.Clone(); }

		/// <summary>
		/// Reset raises no Changed event and leaves Abort untouched.
		/// </summary>
		public void Reset() {
			lock (_sync) {
				_s.Phase = Phase.Idle; _s.Message = ""; _s.CurrentFile = "";
				_s.FileDone = _s.FileTotal = 0; _s.TotalDone = _s.TotalTotal = 0;
				_s.FilesDone = _s.FilesTotal = 0; _s.Speed = 0; _s.ErrorText = ""; _s.ErrorHint = "";
				_s.StartedUtc = DateTime.UtcNow;
				_speedBytes = 0; _speed = 0; _speedTime = DateTime.UtcNow;
			}
		}

		public void Fail(string text, string hint) { Set(s => { s.Phase = Phase.Error; s.ErrorText = text ?? ""; s.ErrorHint = hint ?? ""; s.Speed = 0; s.Message = "Ошибка"; }); }
	}
}
