/*
 * Restores a list of backup files one after another and keeps counts of successes, skips and
 * errors that raise change notifications. RestoreAsync first sets every item back to Wait. For
 * each item still waiting, it checks whether the database exists, runs the restore statement, and
 * polls restore progress on a second connection. RestoreSkip can mark waiting items Skip during a
 * run. Because the loop filters on Wait lazily, the run passes over those items when it reaches
 * them.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using quaveriaSql;
using welvoVex;
using garmeVex.View.Jam;
using garmeVex.ViewModel.Jam;

namespace caldeTix.Model
{
	public class RestoreBases : BaseModel
	{
		public readonly EventCollection<RestoreBase> List;
		private int _countBasesRestoreSuccess;
		private int _countBasesRestoreSkip;
		private int _countBasesRestoreError;

		public RestoreBases()
		{
			List = new EventCollection<RestoreBase>();
			CountBasesRestoreSuccess = 0;
			CountBasesRestoreError = 0;
			CountBasesRestoreSkip = 0;
		}

		/// <summary>
		/// Ignores null or empty paths, exact duplicates (a case-sensitive comparison) and paths
		/// with no file name part, such as a path ending in a separator.
		/// </summary>
		public void Add(string fullfilename)
		{
			if (string.IsNullOrEmpty(fullfilename))
				return;

			if (List.Any(restoreBase => restoreBase.FullFileName.Equals(fullfilename)))
				return;

			if (string.IsNullOrEmpty(System.IO.Path.GetFileNameWithoutExtension(fullfilename)))
				return;

			List.Add(new RestoreBase(fullfilename));
		}

		/// <summary>
		/// Marks every item still in Wait as Skip, adds each to the skip count and returns how many
		/// it marked.
		/// </summary>
		public int RestoreSkip()
		{
			var restoreSkip = 0;

			foreach (var baseRestore in List.Where(baseRestore => baseRestore.Status == EBaseRestore.Wait))
			{
				baseRestore.Status = EBaseRestore.Skip;
				CountBasesRestoreSkip++;
				restoreSkip++;
			}

			return restoreSkip;
		}

		/// <summary>
		/// Returns only the number of successful restores. Skips, cancels and errors show only in
		/// item statuses and the count properties.
		/// </summary>
		public async Task<int> RestoreAsync(CancellationToken ct, string connectionstring, QueryDepot queryDepot)
		{
			var countRestoreBases = 0;

			RaisePropertyChanged("CountBases");
			CountBasesRestoreSuccess = 0;
			CountBasesRestoreError = 0;
			CountBasesRestoreSkip = 0;

			// Resetting every item means a second run restores all files again, including ones
			// that succeeded before.
			foreach (var restoreBase in List)
			{
				restoreBase.Status = EBaseRestore.Wait;
				restoreBase.BaseRestoreMode = EBaseRestoreMode.Unknown;
				restoreBase.RestoreException = null;
			}

			foreach (var restoreBase in List.Where(baseRestore => baseRestore.Status == EBaseRestore.Wait))
			{
				using (var qInstance = new Query(connectionstring, 0))
				{
					using (var qRestoreBases = new Query(connectionstring, 0))
					{
						try
						{
							restoreBase.Status = EBaseRestore.Restore;
							await Task.Delay(500, ct);
							// A scalar of exactly "0" means the database is absent, giving Add.
							// Any other text gives Overwrite. Both modes run the same restore
							// statement.
							restoreBase.BaseRestoreMode = (qInstance.GetScalar(queryDepot.BaseExistsInInstance(restoreBase.BaseName)) == "0") ? EBaseRestoreMode.Add : EBaseRestoreMode.Overwrite;

							string sqlRestoreBase;
							switch (restoreBase.BaseRestoreMode)
							{
								case EBaseRestoreMode.Add:
								case EBaseRestoreMode.Overwrite:
									sqlRestoreBase = queryDepot.RestoreBase(restoreBase.BaseName, restoreBase.FullFileName, restoreBase.PathMdf, restoreBase.PathLdf);
									break;
								case EBaseRestoreMode.Unknown:
								default:
									throw new ArgumentOutOfRangeException();
							}

							var ctsPercent = new CancellationTokenSource();
							Task tkRestore = qRestoreBases.AsyncExec(sqlRestoreBase, ct);
							var tkPercent = RestoreAsyncPercent(ctsPercent.Token, restoreBase, connectionstring, queryDepot);

							// The poller loops until its token is cancelled, so normally the
							// restore task finishes first. A poller that fails first, on a
							// progress query, leaves the wait to the restore task. If the restore
							// has a fault, its first inner exception is rethrown so the catch
							// clauses see its real type; if it was cancelled, the item is skipped.
							var result = await Task.WhenAny(tkRestore, tkPercent);
							if (result != tkRestore)
								result = await Task.WhenAny(tkRestore);

							// Stops the progress poller once the restore task ends.
							ctsPercent.Cancel();
							if (result.Exception != null)
								throw result.Exception.Flatten().InnerExceptions[0];
							if (result.IsCanceled)
								throw new TaskCanceledException(result);

							countRestoreBases++;
							restoreBase.Status = EBaseRestore.Success;
							CountBasesRestoreSuccess++;
						}
						catch (TaskCanceledException)
						{
							CountBasesRestoreSkip++;
							restoreBase.Status = EBaseRestore.Skip;
						}
						catch (SqlException e)
						{
							CountBasesRestoreError++;
							// The highest severity among the errors decides the status. For
							// example, classes 10 and 16 give 16, which is above 11, so the item
							// becomes Error. Class 11 or lower becomes Cancel with no stored
							// exception. The error count rises in both cases.
							var worstError = 0;
							foreach (SqlError error in e.Errors)
							{
								if (error.Class > worstError)
									worstError = error.Class;
							}
							if (worstError > 11)
							{
								restoreBase.Status = EBaseRestore.Error;
								restoreBase.RestoreException = e;
							}
							else
							{
								restoreBase.Status = EBaseRestore.Cancel;
							}
						}
						catch (Exception e)
						{
							CountBasesRestoreError++;
							restoreBase.Status = EBaseRestore.Error;
							restoreBase.RestoreException = e;
						}
					}
				}
			}

			return countRestoreBases;
		}

		/// <summary>
		/// Waits a second, then asks for the progress once a second on its own connection. Values
		/// that do not parse as float are ignored. Cancellation ends the loop, the delay or the
		/// query.
		/// </summary>
		private async Task RestoreAsyncPercent(CancellationToken ct, RestoreBase restoreBase, string connectionstring, QueryDepot queryDepot)
		{
			await Task.Delay(1000, ct);
			using (var qPercent = new Query(connectionstring, 0))
			{
				while (!ct.IsCancellationRequested)
				{
					var percent = await qPercent.AsyncGetScalar(queryDepot.RestoreBaseProgressPersent(), ct);

					float cnvFloat;
					if (float.TryParse(percent, out cnvFloat))
						restoreBase.SetStatusPercent(cnvFloat);

					await Task.Delay(1000, ct);
				}
			}
		}


		public int CountBasesRestoreSuccess
		{
			get { return _countBasesRestoreSuccess; }
			private set
			{
				_countBasesRestoreSuccess = value;
				RaisePropertyChanged("CountBasesRestoreSuccess");
			}
		}

		public int CountBasesRestoreSkip
		{
			get { return _countBasesRestoreSkip; }
			private set
			{
				_countBasesRestoreSkip = value;
				RaisePropertyChanged("CountBasesRestoreSkip");
			}
		}

		public int CountBasesRestoreError
		{
			get { return _countBasesRestoreError; }
			private set
			{
				_countBasesRestoreError = value;
				RaisePropertyChanged("CountBasesRestoreError");
			}
		}

		/// <summary>
		/// Nothing raises a change for this when List changes. RestoreAsync raises it at the start
		/// of each run.
		/// </summary>
		public int CountBases => List?.Count ?? 0;
	}
}
