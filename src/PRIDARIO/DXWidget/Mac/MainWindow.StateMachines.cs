/*
 * Runs MainWindow's fire-and-forget async void operations as resumable structs, and also defines a
 * nested class of static delegate slots and small event handlers. Each struct records its progress
 * in State: 0 or 1 while suspended at a given await, -1 while running after a resume, and -2 once
 * finished. MoveNext starts or resumes the awaited task. If the task is still pending, MoveNext
 * stores the awaiter, sets State and registers itself with its AsyncVoidMethodBuilder, which calls
 * MoveNext again when the task completes. A fault never reaches the original caller: it goes to
 * Builder.SetException, and a successful run ends with Builder.SetResult. The DelegateCache
 * handlers either pass a StringTable value to OpenUrl or compare a BandCondition's Band with a
 * StringTable value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
	/// <summary>
	/// Drives a single await of owner.LoadRemoteStatusAsync. On entry, State 0 means resume after
	/// that await, and any other value starts the call from the top. Auto layout leaves field order
	/// to the runtime.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct LoadRemoteStatusStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// Progress marker read at the top of MoveNext. It is 0 while suspended, -1 after a resume
		/// until the end, and -2 after SetResult or SetException.
		/// </summary>
		public int State;

		/// <summary>
		/// Builder for an async void method, so there is no Task for a caller to observe.
		/// Completion goes through SetResult, and a fault passed to SetException is raised on the
		/// captured synchronization context if there is one.
		/// </summary>
		public AsyncVoidMethodBuilder Builder;

		/// <summary>
		/// Window whose method is awaited. It is copied into a local at each MoveNext, so a resume
		/// uses the same target as the first call.
		/// </summary>
		public MainWindow Owner;

		/// <summary>
		/// Keeps the pending awaiter across a suspension, because the waiter local is lost when
		/// MoveNext returns.
		/// </summary>
		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			// Snapshot State at entry so the branch below depends on where this call began, not on
			// State changes made later in the same call.
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Fresh start: begin the load. If the task has already completed, execution
					// falls through to GetResult at once without suspending.
					waiter = owner.LoadRemoteStatusAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						// Record the resume point and save the awaiter before registering. The
						// continuation may call MoveNext as soon as AwaitUnsafeOnCompleted runs,
						// so this state has to be in place first.
						State = 0;
						awaiter = waiter;
						// The builder takes the machine by ref and keeps it (moving it to the heap
						// on first suspension). Returning here ends this pass until the task
						// completes and MoveNext re-enters with State 0.
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					// Resume path: take the saved awaiter, reset the field so it no longer refers
					// to the finished task, and mark the machine running.
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// GetResult rethrows a fault or cancellation from the awaited task, and the catch
				// below turns that into SetException.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				// Mark the machine finished and report the fault. The return skips SetResult, so
				// completion is signalled once.
				State = -2;
				Builder.SetException(exception);
				return;
			}
			// Reached only when the awaited call finished without throwing, whether synchronously
			// or after a resume.
			State = -2;
			Builder.SetResult();
		}

		/// <summary>
		/// Interface member that only hands the given machine on to the builder.
		/// </summary>
		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Same single-await pattern as the machine above, awaiting FillSpotCacheAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct FillSpotCacheStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Same flow as the machine above: a FillSpotCacheAsync task that is already
					// complete skips suspension and goes straight to GetResult.
					waiter = owner.FillSpotCacheAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						// State 0 is the only suspension point in this machine, so the next
						// MoveNext takes the else branch.
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Any exception from FillSpotCacheAsync surfaces here and is reported through the
				// builder rather than to the caller.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Same single-await pattern, awaiting AnnounceTopSpotAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct AnnounceTopSpotStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// AnnounceTopSpotAsync is started only on a fresh entry. A resume never calls
					// it a second time.
					waiter = owner.AnnounceTopSpotAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Ends the await. A fault here moves State to -2 in the catch and is passed to the
				// builder.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Two-step machine: first waits 1200 ms with Task.Delay, then awaits
	/// StartupPrompt.ShowPromptAsync(owner). State 0 means suspended on the delay and 1 means
	/// suspended on the prompt. Any other entry value starts with the delay, and the prompt is
	/// never started before the delay's GetResult returns.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct StartupPromptStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				// State 1 skips the whole delay block and goes to the final GetResult. Every other
				// value passes through the delay block first.
				if (num != 1)
				{
					if (num != 0)
					{
						// Example: on a fresh start State is neither 1 nor 0, so a
						// 1200-millisecond delay begins. When it completes, MoveNext re-enters
						// with State 0, takes the else branch and then reaches the prompt.
						waiter = Task.Delay(1200).GetAwaiter();
						if (!waiter.IsCompleted)
						{
							State = 0;
							awaiter = waiter;
							Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
							return;
						}
					}
					else
					{
						waiter = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
					}
					// Completes the delay. An exception here would skip the prompt entirely.
					waiter.GetResult();
					// The waiter local is reused for the prompt. Both tasks are non-generic, so
					// one TaskAwaiter type fits both.
					waiter = StartupPrompt.ShowPromptAsync(owner).GetAwaiter();
					if (!waiter.IsCompleted)
					{
						// State 1 marks this suspension apart from the delay, so the next MoveNext
						// jumps past the delay block.
						State = 1;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					// Resume after the prompt: restore the saved awaiter and clear the field
					// before GetResult.
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ImportSettingsAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ImportSettingsStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Starts ImportSettingsAsync on a fresh entry. It is not called again on
					// resume.
					waiter = owner.ImportSettingsAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Surfaces any import failure into the catch, so it goes to SetException instead
				// of the caller.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ShowStatusOverviewAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct StatusOverviewStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Same single-await flow: ShowStatusOverviewAsync is started once, and the
					// machine suspends only if the task is still running.
					waiter = owner.ShowStatusOverviewAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// A resume with State 0 and a synchronous completion both end up here.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ShowColorSettingsDialogAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ColorSettingsStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Opens the color settings dialog task. The machine finishes when that task
					// does.
					waiter = owner.ShowColorSettingsDialogAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// An exception from the dialog task is rethrown here and captured by the catch
				// below.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ShowForecastDialogAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ForecastDialogStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Starts ShowForecastDialogAsync. A task that is already complete continues
					// without suspending.
					waiter = owner.ShowForecastDialogAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Completes the forecast await. State becomes -2 on either outcome.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Awaits SelfUpdater.CheckForUpdateAsync(false) first and only then LoadRemoteStatusAsync. If the first call
	/// faults, the second is never started.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct UpdateThenStatusStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				// State 1 means suspended on LoadRemoteStatusAsync, State 0 means suspended on the
				// update check, and any other value starts the update check.
				if (num != 1)
				{
					if (num != 0)
					{
						// First step: the update check. The argument is passed through unchanged.
						waiter = SelfUpdater.CheckForUpdateAsync(false).GetAwaiter();
						if (!waiter.IsCompleted)
						{
							State = 0;
							awaiter = waiter;
							Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
							return;
						}
					}
					else
					{
						waiter = awaiter;
						awaiter = default(TaskAwaiter);
						State = -1;
					}
					// Resuming with State 0 lands here after the update check. Its GetResult must
					// return before the status load begins.
					waiter.GetResult();
					// Second step: the status load starts only after the update check succeeded.
					waiter = owner.LoadRemoteStatusAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						// State 1 makes the next MoveNext skip both the update check and the
						// status load start, going straight to the final GetResult.
						State = 1;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					// Resume after the status load: restore the awaiter, clear the field and mark
					// the machine running.
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ShowInfoDialogAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct InfoDialogStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Single await of ShowInfoDialogAsync, with the same suspend and resume rules
					// as the machines above.
					waiter = owner.ShowInfoDialogAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Any exception from the info dialog is captured below and reported through the
				// builder.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ShowTopBandsDialogAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct TopBandsStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Starts ShowTopBandsDialogAsync once. A resume with State 0 reuses the stored
					// awaiter instead.
					waiter = owner.ShowTopBandsDialogAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Completion point for the top bands dialog. A fault becomes SetException.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Single-await machine for ShowSubmissionDialogAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct SubmissionDialogStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncVoidMethodBuilder Builder;

		public MainWindow Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			MainWindow owner = Owner;
			try
			{
				TaskAwaiter waiter;
				if (num != 0)
				{
					// Starts ShowSubmissionDialogAsync and suspends only if it is not yet
					// complete.
					waiter = owner.ShowSubmissionDialogAsync().GetAwaiter();
					if (!waiter.IsCompleted)
					{
						State = 0;
						awaiter = waiter;
						Builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
						return;
					}
				}
				else
				{
					waiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// Last await in this file's machines. A fault from the submission dialog goes to
				// the catch, success to SetResult.
				waiter.GetResult();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	[Serializable]
	private sealed partial class DelegateCache
	{
		/// <summary>
		/// The methods below are instance members that read no instance state. This single static
		/// instance gives delegates over them a target that needs no MainWindow.
		/// </summary>
		public static readonly DelegateCache Instance = new DelegateCache();

		/// <summary>
		/// Static delegate slots, so one value is shared process-wide. They start null, and nothing
		/// in this class assigns them, so a reader must allow for null.
		/// </summary>
		public static EventHandler CachePlainHandler1;

		public static EventHandler CachePlainHandler2;

		public static EventHandler<RoutedEventArgs> CacheRoutedHandler1;

		public static EventHandler<RoutedEventArgs> CacheRoutedHandler2;

		public static EventHandler<RoutedEventArgs> CacheRoutedHandler3;

		public static EventHandler<RoutedEventArgs> CacheRoutedHandler4;

		public static EventHandler<RoutedEventArgs> CacheRoutedHandler5;

		/// <summary>
		/// Slots of type Func&lt;BandCondition, bool&gt;, the same shape as the IsBandMatch methods
		/// below.
		/// </summary>
		public static Func<BandCondition, bool> CacheBandFilter1;

		public static Func<BandCondition, bool> CacheBandFilter2;

		public static Func<BandCondition, bool> CacheBandFilter3;

		public static Func<BandCondition, bool> CacheBandFilter4;

		public static Func<BandCondition, bool> CacheBandFilter5;

		public static Func<BandCondition, bool> CacheBandFilter6;

		public static Func<BandCondition, bool> CacheBandFilter7;

		public static Func<BandCondition, bool> CacheBandFilter8;

		public static Func<BandCondition, bool> CacheBandFilter9;

		public static Func<BandCondition, bool> CacheBandFilter10;

		public static Func<BandCondition, bool> CacheBandFilter11;

		public static Func<BandCondition, bool> CacheBandFilter12;

		/// <summary>
		/// Spot selectors returning an int and a DateTime, suited to ordering or grouping spots.
		/// </summary>
		public static Func<Spot, int> CacheBandSelectorInt1;

		public static Func<Spot, DateTime> CacheBandSelectorDate1;

		public static Func<Task> CacheTaskFactory1;

		public static Func<TextBlock, bool> CacheTextBlockPredicate1;

		public static Func<TextBlock, string> CacheTextBlockText1;

		public static Func<string, bool> CacheTextPredicate1;

		/// <summary>
		/// Tuple element names are compile-time only. A delegate typed over (Call, Count, First,
		/// Last) accepts any tuple of string, int, string, string.
		/// </summary>
		public static Func<(string Call, int Count, string First, string Last), bool> CacheTupleFilter1;

		public static Func<(string Call, int Count, string First, string Last), string> CacheTupleText1;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate1;

		public static Func<CheckBox, string> CacheCheckBoxText1;

		public static Func<string, bool> CacheTextPredicate2;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate2;

		public static Func<CheckBox, string> CacheCheckBoxText2;

		public static Func<string, bool> CacheTextPredicate3;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate3;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate4;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate5;

		public static Func<CheckBox, string> CacheCheckBoxText3;

		public static Func<BandPathReport, BandCard> CachePairSelector1;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate6;

		public static Func<CheckBox, bool> CacheCheckBoxPredicate7;

		public static Func<CheckBox, string> CacheCheckBoxText4;

		public static Func<Contest, string> CacheRecordText1;

		public static Func<AdvisoryRow, BandCard> CachePairSelector2;

		public static Func<AntennaRecommendation, BandCard> CachePairSelector3;

		public static Func<AxisLabel, double> CacheDoubleSelector1;

		public static Func<HfCondition, int> CacheIntSelector1;

		public static Func<FilterSet, bool> CacheLmPredicate1;

		public static Func<Spot, bool> CacheBandRecordPredicate1;

		public static Func<Spot, int> CacheBandSelectorInt2;

		public static Func<Spot, DateTime> CacheBandSelectorDate2;

		public static Func<(string, BandState), bool> CacheTuplePredicate1;

		public static Func<BandPathReport, bool> CachePairPredicate1;

		public static Func<(string Call, int Count, string First, string Last), bool> CacheTuplePredicate2;

		public static Func<(string, BandState), bool> CacheTuplePredicate3;

		public static Func<(string, BandState), string> CacheTupleText2;

		public static Func<(string, BandState), bool> CacheTuplePredicate4;

		public static Func<(string Call, int Count, string First, string Last), string> CacheTupleText3;

		public static Func<(string Call, int Count, string First, string Last), int> CacheTupleSelectorInt1;

		public static Func<Spot, bool> CacheBandRecordPredicate2;

		/// <summary>
		/// Eight-element tuple rows whose last element is itself a pair of strings. Three slots
		/// read an int from such a row.
		/// </summary>
		public static Func<(string, string, string, string, string, string, int, (string A, string SourcePath)), int> CacheRowSelectorInt1;

		public static Func<(string, string, string, string, string, string, int, (string A, string SourcePath)), int> CacheRowSelectorInt2;

		public static Func<(string, string, string, string, string, string, int, (string A, string SourcePath)), int> CacheRowSelectorInt3;

		public static Func<(string Call, int Count, string First, string Last), bool> CacheTuplePredicate5;

		public static Func<AdvisoryRow, int> CachePairSelectorInt2;

		public static Func<AdvisoryRow, double> CachePairSelectorDouble1;

		public static Func<HfCondition, int> CacheIntSelector2;

		public static Func<HfCondition, int> CacheIntSelector3;

		public static Func<HfCondition, string> CacheTextSelector1;

		public static Func<BandCondition, bool> CacheBandPredicate1;

		public static Func<BandCondition, bool> CacheBandPredicate2;

		public static Func<BandCondition, bool> CacheBandPredicate3;

		public static Func<(string Call, int Count, string First, string Last), int> CacheTupleSelectorInt2;

		public static Func<(string Call, int Count, string First, string Last), int> CacheTupleSelectorInt3;

		/// <summary>
		/// Character predicates, usable for example with LINQ Any or Where over a string.
		/// </summary>
		public static Func<char, bool> CacheCharPredicate1;

		public static Func<(string Call, int Count, string First, string Last), string> CacheTupleText4;

		public static Func<(Spot Contact, string Value), int> CacheKeyedSelectorInt1;

		public static Func<(Spot Contact, string Value), int> CacheKeyedSelectorInt2;

		public static Func<(string, BandState), BandCondition> CacheTupleToBand1;

		/// <summary>
		/// Maps a TextBlock to a (string, BandState) pair. The slot at 892 maps such a pair on to a
		/// BandCondition.
		/// </summary>
		public static Func<TextBlock, (string, BandState)> CacheTextBlockToTuple1;

		public static Func<Task> CacheTaskFactory2;

		public static Func<Task> CacheTaskFactory3;

		public static Func<FeedResult, bool> CacheRecordPredicate1;

		public static Func<char, bool> CacheCharPredicate2;

		public static Func<FilterSet, IEnumerable<string>> CacheMembersSelector1;

		public static Func<FilterSet, IEnumerable<string>> CacheMembersSelector2;

		public static Func<string, bool> CacheTextPredicate4;

		public static Func<string, string> CacheTextSelector2;

		/// <summary>
		/// Selectors over IGrouping&lt;string, string&gt;, returning an int (such as a count) or a
		/// string (such as the key) per group.
		/// </summary>
		public static Func<IGrouping<string, string>, int> CacheGroupSelectorInt1;

		public static Func<IGrouping<string, string>, string> CacheGroupText1;

		public static Func<IGrouping<string, string>, string> CacheGroupText2;

		public static Func<string, bool> CacheTextPredicate5;

		public static Func<string, string> CacheTextSelector3;

		public static Func<IGrouping<string, string>, int> CacheGroupSelectorInt2;

		public static Func<IGrouping<string, string>, string> CacheGroupText3;

		public static Func<IGrouping<string, string>, string> CacheGroupText4;

		/// <summary>
		/// Parameterless Action slots, and below them more Func&lt;Task&gt; slots for starting
		/// async work.
		/// </summary>
		public static Action CacheAction1;

		public static Action CacheAction2;

		public static Action CacheAction3;

		public static Action CacheAction4;

		public static Action CacheAction5;

		public static Func<Task> CacheTaskFactory4;

		public static Func<Task> CacheTaskFactory5;

		/// <summary>
		/// Async void handler, so an exception from StartupPrompt.CheckLicenseAsync cannot be observed by the
		/// event raiser. It surfaces on the synchronization context instead.
		/// </summary>
		internal async void RunFirstAsyncHandler(object sender, EventArgs e)
		{
			// The handler returns to the event raiser at the first incomplete await, and the rest
			// runs later on the captured context.
			await StartupPrompt.CheckLicenseAsync();
		}

		/// <summary>
		/// Same as the handler above, but awaiting StartupPrompt.ReportUsageAsync.
		/// </summary>
		internal async void RunSecondAsyncHandler(object sender, EventArgs e)
		{
			// The raiser continues as soon as this await suspends. The handler itself completes
			// only after ReportUsageAsync.
			await StartupPrompt.ReportUsageAsync();
		}

		/// <summary>
		/// Routed-event handler that passes the value of StringTable.fpw to OpenUrl. It ignores
		/// sender and args, so several controls can share it.
		/// </summary>
		internal void ShowFirstResult(object sender, RoutedEventArgs e)
		{
			OpenUrl(StringTable.fpw());
		}

		/// <summary>
		/// Same as the handler above, using StringTable.fpx.
		/// </summary>
		internal void ShowSecondResult(object sender, RoutedEventArgs e)
		{
			OpenUrl(StringTable.fpx());
		}

		/// <summary>
		/// Same pattern with StringTable.fpy. Each handler is fixed to one table entry.
		/// </summary>
		internal void ShowThirdResult(object sender, RoutedEventArgs e)
		{
			OpenUrl(StringTable.fpy());
		}

		/// <summary>
		/// Same pattern with StringTable.fpz.
		/// </summary>
		internal void ShowFourthResult(object sender, RoutedEventArgs e)
		{
			OpenUrl(StringTable.fpz());
		}

		/// <summary>
		/// Same pattern with StringTable.fqa.
		/// </summary>
		internal void ShowFifthResult(object sender, RoutedEventArgs e)
		{
			OpenUrl(StringTable.fqa());
		}

		/// <summary>
		/// String == is an ordinal, case-sensitive comparison. A null Band matches only if dkk()
		/// also returns null, and Band values differing only in case do not match.
		/// </summary>
		internal bool IsBandMatchOne(BandCondition condition)
		{
			return condition.Band == StringTable.dkk();
		}

		/// <summary>
		/// Same exact comparison against StringTable.dkl. Its shape fits the Func&lt;BandCondition,
		/// bool&gt; slots above.
		/// </summary>
		internal bool IsBandMatchTwo(BandCondition condition)
		{
			return condition.Band == StringTable.dkl();
		}

		/// <summary>
		/// Compares with StringTable.dkm. The value is fetched on every call rather than stored.
		/// </summary>
		internal bool IsBandMatchThree(BandCondition condition)
		{
			return condition.Band == StringTable.dkm();
		}

		/// <summary>
		/// Exact match against StringTable.dkn.
		/// </summary>
		internal bool IsBandMatchFour(BandCondition condition)
		{
			return condition.Band == StringTable.dkn();
		}

		/// <summary>
		/// Exact match against StringTable.dko.
		/// </summary>
		internal bool IsBandMatchFive(BandCondition condition)
		{
			return condition.Band == StringTable.dko();
		}

		/// <summary>
		/// Exact match against StringTable.dog.
		/// </summary>
		internal bool IsBandMatchSix(BandCondition condition)
		{
			return condition.Band == StringTable.dog();
		}

		/// <summary>
		/// Exact match against StringTable.dom.
		/// </summary>
		internal bool IsBandMatchSeven(BandCondition condition)
		{
			return condition.Band == StringTable.dom();
		}

		/// <summary>
		/// Exact match against StringTable.don.
		/// </summary>
		internal bool IsBandMatchEight(BandCondition condition)
		{
			return condition.Band == StringTable.don();
		}

		/// <summary>
		/// Exact match against StringTable.dov. This is the last of the nine band predicates.
		/// </summary>
		internal bool IsBandMatchNine(BandCondition condition)
		{
			return condition.Band == StringTable.dov();
		}
	}
}
