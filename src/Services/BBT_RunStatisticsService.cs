/*
 * Recomputes a run's summary statistics from its trade list under user-chosen settings.
 * ComputeRunSummary filters trades by weekday, open time and date, then recalculates each trade's
 * PnL on a copy according to the slippage, fee and close-price toggles. It also totals premium
 * sold and builds per-day PnL totals sorted by date. Return, annualisation, drawdowns and the
 * Sharpe ratio are derived from those daily totals, and group and leg win counts from the
 * recalculated trades. Rounding goes through JsMathRound so results line up with client-side
 * JavaScript; the payload's own trades are never modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalvaRia.Services
{
	/// <summary>
	/// Each filter applies only when its Use flag is on and its selection is non-empty.
	/// </summary>
	public class BBT_RunSummarySettings
	{
		public bool UseSlippage { get; set; } = true;
		public bool UseFees { get; set; } = true;
		/// <summary>
		/// true = מחיר הסגירה נלקח מ־ExitPrice (הפסד מוגבל לסטופ הרשום).<br/>
		/// false = מחיר הסגירה נלקח מ־CloseSignedMid / CloseMid בפועל.
		/// </summary>
		public bool CapNonOpeningLossesAtSL { get; set; } = true;
		public bool UseWeekdayFilter { get; set; } = false;
		/// <summary>
		/// Values are compared with DayOfWeek as an int: 0 is Sunday and 6 is Saturday.
		/// </summary>
		public List<int> SelectedWeekdays { get; set; } = new List<int>();
		public bool UseTimeFilter { get; set; } = false;
		/// <summary>
		/// Entries must match the open time exactly as "HH:mm:ss"; "09:30" never matches.
		/// </summary>
		public List<string> SelectedTimes { get; set; } = new List<string>();
		public bool UseDateFilter { get; set; } = false;
		/// <summary>
		/// Compared ordinally as strings against the trade's open date, so they need zero-padded
		/// yyyy-MM-dd form. Both bounds are inclusive.
		/// </summary>
		public string DateFrom { get; set; } = "";
		public string DateTo { get; set; } = "";
		/// <summary>
		/// A non-positive value is replaced by 10000 in ComputeRunSummary.
		/// </summary>
		public double StartCapital { get; set; } = 10000;
	}

	public class BBT_RunStatisticsService
	{
		public BBT_RunSummaryResult ComputeRunSummary(BBT_RunTradesPayload payload, BBT_RunSummarySettings settings)
		{
			if (payload == null)
				throw new ArgumentNullException(nameof(payload));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			// A null trade list acts as empty: every total, ratio and count comes out 0, and
			// DaysToRecover stays null.
			var rawTrades = payload.Trades ?? new List<BBT_RunTradeInfo>();
			int multiplier = payload.Multiplier;

			var filteredTrades = ApplyFilters(rawTrades, settings);
			var recalculatedTrades = RecalculatePnL(filteredTrades, settings, multiplier);
			double premiumSold = RecalculatePremiumSold(recalculatedTrades, multiplier);
			var dailyAgg = AggregateTradesByDay(recalculatedTrades);

			// Sums every filtered trade, including trades with no open date that the daily
			// aggregation skips. Clone Pnl is already whole, so the rounding here changes nothing.
			int totalPnL = recalculatedTrades.Sum(t => JsMathRound(t.Pnl ?? 0));
			// A premium total of zero or less, for example from mostly bought legs, yields 0
			// instead of a negative or undefined ratio.
			double pcr = premiumSold > 0 ? totalPnL / premiumSold : 0;
			double startCapital = settings.StartCapital > 0 ? settings.StartCapital : 10000;
			// For example, totalPnL 1500 on 10000 gives 15%, which is then annualised over the
			// span of trading days.
			double returnPercent = startCapital > 0 ? (totalPnL / startCapital) * 100 : 0;
			returnPercent = AnnualizeReturnPercent(returnPercent, dailyAgg);
			var drawdown = ComputeDrawdowns(startCapital, dailyAgg);
			double sharpe = ComputeSharpeRatio(dailyAgg);
			var groupCounts = ComputeGroupCounts(recalculatedTrades);
			var legCounts = ComputeLegCounts(recalculatedTrades);

			return new BBT_RunSummaryResult
			{
				TotalPnL = totalPnL,
				PremiumSold = premiumSold,
				Pcr = pcr,
				ReturnPercent = returnPercent,
				MaxDrawdown = drawdown.MaxDrawdown,
				MaxDrawdownPctStart = drawdown.MaxDrawdownPctStart,
				MaxDrawdownPctPeak = drawdown.MaxDrawdownPctPeak,
				MaxDrawdownAbsPeak = drawdown.MaxDrawdownAbsPeak,
				MaxDrawdownDate = drawdown.MaxDrawdownDate,
				DaysToRecover = drawdown.DaysToRecover,
				SharpeRatio = sharpe,
				GroupsTradedCount = groupCounts.Total,
				LegsTradedCount = legCounts.Total,
				LossGroupsCount = groupCounts.LossCount,
				LossLegsCount = legCounts.LossCount,
				WinGroupsCount = groupCounts.WinCount,
				WinLegsCount = legCounts.WinCount,
				GroupWinRate = groupCounts.WinRate,
				LegWinRate = legCounts.WinRate
			};
		}

		/// <summary>
		/// Math.Round would give 2 for 2.5 (banker's rounding); this gives 3, and -2 for -2.5.
		/// </summary>
		private static int JsMathRound(double value)
		{
			// JavaScript Math.round: round half up (toward +Infinity).
			return (int)Math.Floor(value + 0.5);
		}

		private static List<BBT_RunTradeInfo> ApplyFilters(List<BBT_RunTradeInfo> rawTrades, BBT_RunSummarySettings settings)
		{
			// Works on a copy so the caller's list keeps its order and contents. The filters run
			// in sequence, so a trade must pass every enabled one.
			var filteredTrades = new List<BBT_RunTradeInfo>(rawTrades);

			if (settings.UseWeekdayFilter && settings.SelectedWeekdays.Count > 0)
			{
				var selectedWeekdays = new HashSet<int>(settings.SelectedWeekdays);
				filteredTrades = filteredTrades
					.Where(trade =>
					{
						string openDate = GetOpenDateFromTrade(trade);
						if (string.IsNullOrWhiteSpace(openDate)) return false;
						// Trades whose date is missing or not in yyyy-MM-dd form, such as a
						// TradeDate in another format, are dropped by this filter.
						if (!TryParseIsoDateUtc(openDate, out var dt)) return false;
						int dayOfWeek = (int)dt.DayOfWeek; // 0=Sunday ... 6=Saturday
						return selectedWeekdays.Contains(dayOfWeek);
					})
					.ToList();
			}

			if (settings.UseTimeFilter && settings.SelectedTimes.Count > 0)
			{
				var selectedTimes = new HashSet<string>(settings.SelectedTimes);
				filteredTrades = filteredTrades
					.Where(trade =>
					{
						// Trades without OpenTs are excluded even when they carry a TradeDate.
						if (!trade.OpenTs.HasValue) return false;
						var timeHms = trade.OpenTs.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
						return selectedTimes.Contains(timeHms);
					})
					.ToList();
			}

			if (settings.UseDateFilter && (!string.IsNullOrWhiteSpace(settings.DateFrom) || !string.IsNullOrWhiteSpace(settings.DateTo)))
			{
				string dateFrom = settings.DateFrom ?? "";
				string dateTo = settings.DateTo ?? "";
				filteredTrades = filteredTrades
					.Where(trade =>
					{
						string date = GetOpenDateFromTrade(trade);
						if (string.IsNullOrWhiteSpace(date)) return false;
						// Ordinal string order equals date order only for zero-padded yyyy-MM-dd
						// values.
						if (!string.IsNullOrWhiteSpace(dateFrom) && string.CompareOrdinal(date, dateFrom) < 0) return false;
						if (!string.IsNullOrWhiteSpace(dateTo) && string.CompareOrdinal(date, dateTo) > 0) return false;
						return true;
					})
					.ToList();
			}

			return filteredTrades;
		}

		private static List<BBT_RunTradeInfo> RecalculatePnL(List<BBT_RunTradeInfo> trades, BBT_RunSummarySettings settings, int multiplier)
		{
			var result = new List<BBT_RunTradeInfo>(trades.Count);

			foreach (var t in trades)
			{
				// A null ExitType counts as a leg; only "group" in any letter case takes the group
				// path.
				bool isGroup = string.Equals((t.ExitType ?? "leg"), "group", StringComparison.OrdinalIgnoreCase);
				double originalPnl = t.Pnl ?? 0;
				double slippage = t.Slippage ?? 0;
				double fees = t.Fees ?? 0;
				double slippageWithToggle = settings.UseSlippage ? slippage : 0;
				double feesWithToggle = settings.UseFees ? fees : 0;

				double closePrice;
				if (isGroup)
				{
					// With the cap on, a group closes at its recorded ExitPrice, keeping its sign.
					if (settings.CapNonOpeningLossesAtSL)
					{
						closePrice = t.ExitPrice ?? 0;
					}
					else
					{
						// CloseSignedMid takes priority over CloseMid. If both are missing, NaN or
						// infinite, ExitPrice is used.
						double? signed = t.CloseSignedMid ?? t.CloseMid;
						if (signed.HasValue && !double.IsNaN(signed.Value) && !double.IsInfinity(signed.Value))
						{
							closePrice = signed.Value;
						}
						else
						{
							closePrice = t.ExitPrice ?? 0;
						}
					}
				}
				else
				{
					// NaN marks a missing CloseMid. With the cap on, or with no usable mid, the
					// leg closes at the absolute ExitPrice.
					double closeMid = t.CloseMid ?? double.NaN;
					if (!settings.CapNonOpeningLossesAtSL && !double.IsNaN(closeMid) && !double.IsInfinity(closeMid))
					{
						closePrice = closeMid;
					}
					else
					{
						closePrice = Math.Abs(t.ExitPrice ?? 0);
					}
					var execType = (t.ExecutionType ?? "").ToLowerInvariant();
					// With the cap off, a bought leg whose close mid lies strictly between 0 and
					// 0.05 is closed at 0.
					if (!settings.CapNonOpeningLossesAtSL && execType == "buy" && closeMid > 0 && closeMid < 0.05)
					{
						closePrice = 0;
					}
				}

				double recalcPnl;
				if (isGroup)
				{
					double openMid = t.OpenMid ?? double.NaN;
					double qty = t.Quantity ?? double.NaN;
					if (double.IsNaN(openMid) || double.IsNaN(qty))
					{
						recalcPnl = originalPnl;
					}
					else
					{
						// Example: openMid 1.20, close 0.50, slippage 0.05, qty 2, multiplier 100
						// and fees 3 give (0.65 × 2 × 100) − 3 = 127.
						recalcPnl = JsMathRound((openMid - closePrice - slippageWithToggle) * qty * multiplier - feesWithToggle);
					}
				}
				else
				{
					double openMid = t.OpenMid ?? double.NaN;
					double qty = t.Quantity ?? double.NaN;
					if (double.IsNaN(openMid) || double.IsNaN(qty))
					{
						recalcPnl = originalPnl;
					}
					else
					{
						var execType = (t.ExecutionType ?? "").ToLowerInvariant();
						// Sold legs gain when the close is below the open, and bought legs gain
						// when it is above. Slippage is subtracted after the sign flip, so it
						// always costs. Example: a buy at 1.00 closed at 1.50 with slippage 0.05,
						// qty 1, multiplier 100 and fees 2 gives (0.50 − 0.05) × 100 − 2 = 43.
						double execMultiplier = execType == "buy" ? -1 : 1;
						double gross = (openMid - closePrice) * execMultiplier - slippageWithToggle;
						recalcPnl = JsMathRound(gross * qty * multiplier - feesWithToggle);
					}
				}

				if (double.IsNaN(recalcPnl) || double.IsInfinity(recalcPnl))
				{
					recalcPnl = originalPnl;
				}

				// Results go on a copy so the payload keeps its original Pnl. Rounding again makes
				// the original-Pnl fallback whole as well.
				var clone = CloneTrade(t);
				clone.Pnl = JsMathRound(recalcPnl);
				result.Add(clone);
			}

			return result;
		}

		/// <summary>
		/// Trades missing OpenMid or Quantity add nothing. Groups add the absolute openMid, while
		/// legs add openMid as given, so negative leg mids lower the total. A null ExitType counts
		/// as non-group here, as in RecalculatePnL.
		/// </summary>
		private static double RecalculatePremiumSold(List<BBT_RunTradeInfo> trades, int multiplier)
		{
			double premiumSold = 0;
			foreach (var t in trades)
			{
				if (!t.OpenMid.HasValue || !t.Quantity.HasValue) continue;
				double openMid = t.OpenMid.Value;
				double qty = t.Quantity.Value;
				if (string.Equals(t.ExitType ?? "", "group", StringComparison.OrdinalIgnoreCase))
				{
					premiumSold += Math.Abs(openMid) * qty * multiplier;
				}
				else
				{
					premiumSold += openMid * qty * multiplier;
				}
			}
			return premiumSold;
		}

		/// <summary>
		/// Sums are keyed by open date, and trades with no date are left out of the daily data.
		/// Ordinal sorting of yyyy-MM-dd keys gives chronological order.
		/// </summary>
		private static List<BBT_RunDailyAggregation> AggregateTradesByDay(List<BBT_RunTradeInfo> trades)
		{
			var byDay = new Dictionary<string, BBT_RunDailyAggregation>(StringComparer.Ordinal);

			foreach (var trade in trades)
			{
				string date = GetOpenDateFromTrade(trade);
				if (string.IsNullOrWhiteSpace(date)) continue;

				if (!byDay.TryGetValue(date, out var agg))
				{
					agg = new BBT_RunDailyAggregation { Date = date, Pnl = 0, TradeCount = 0, Fees = 0 };
					byDay[date] = agg;
				}

				agg.Pnl += JsMathRound(trade.Pnl ?? 0);
				agg.TradeCount += 1;
				agg.Fees += (trade.Fees ?? 0);
			}

			return byDay.Values.OrderBy(d => d.Date, StringComparer.Ordinal).ToList();
		}

		/// <summary>
		/// Divides by the years between the first and last parseable day, with at least one day,
		/// and does not compound. Example: 15% over a single day is 15 / (1 / 365.25) = 5478.75%,
		/// while 15% over 730.5 days is 7.5%.
		/// </summary>
		private static double AnnualizeReturnPercent(double returnPercent, List<BBT_RunDailyAggregation> dailyData)
		{
			if (dailyData.Count <= 0) return returnPercent;

			var parsedDates = new List<DateTime>();
			foreach (var d in dailyData)
			{
				if (TryParseIsoDateUtc(d.Date, out var dt))
					parsedDates.Add(dt);
			}
			if (parsedDates.Count <= 0) return returnPercent;

			var first = parsedDates.Min();
			var last = parsedDates.Max();
			double totalDays = Math.Max(1, (last - first).TotalDays);
			double totalYears = totalDays / 365.25;
			if (totalYears > 0)
			{
				return returnPercent / totalYears;
			}
			return returnPercent;
		}

		private static (int MaxDrawdown, double MaxDrawdownPctStart, double MaxDrawdownPctPeak, double MaxDrawdownAbsPeak, string? MaxDrawdownDate, int? DaysToRecover)
			ComputeDrawdowns(double initialCapital, List<BBT_RunDailyAggregation> dailyData)
		{
			// Server parity with client formulas:
			// absDrawdown: cumulative pnl drawdown (negative number; 0 if none)
			// MaxDrawdownPctStart: abs(absDrawdown)/initialCapital*100
			int absDrawdown = 0;
			{
				// Running PnL is measured against its running peak, which starts at 0. Example:
				// daily +100, −300, +50 gives cumulative 100, −200, −150 and gaps 0, −300, −250,
				// so absDrawdown is −300.
				int cumSimple = 0;
				int simpleMin = 0;
				int simpleMax = 0;
				foreach (var d in dailyData)
				{
					cumSimple += d.Pnl;
					if (cumSimple > simpleMax) simpleMax = cumSimple;
					int cumDd = cumSimple - simpleMax;
					if (cumDd < simpleMin) simpleMin = cumDd;
				}
				absDrawdown = simpleMin;
			}

			// Example: −300 against 10000 starting capital gives 3%.
			double maxDrawdownPctStart = initialCapital > 0 ? (Math.Abs(absDrawdown) / initialCapital) * 100.0 : 0;

			double maxDrawdownPctPeak = 0;
			double maxDrawdownAbsPeak = 0;
			string? maxDrawdownDate = null;
			int? daysToRecover = null;

			if (dailyData.Count > 0)
			{
				// The peak starts at initial capital with peakIndex −1. Until a new high is
				// reached, drawdowns are measured from the start, and the reported date is the day
				// the deeper drawdown occurred instead of a peak date.
				double capital = initialCapital;
				double peakCapital = initialCapital;
				var equity = new List<double>();
				var dates = new List<string>();
				int peakIndex = -1;

				for (int i = 0; i < dailyData.Count; i++)
				{
					var d = dailyData[i];
					capital = capital + d.Pnl;
					equity.Add(capital);
					dates.Add(d.Date);
					if (capital > peakCapital)
					{
						peakCapital = capital;
						peakIndex = i;
					}
					// Skipped while the peak is zero or negative, which would make the percentage
					// meaningless or a division by zero.
					if (peakCapital > 0)
					{
						double drawdown = peakCapital - capital;
						double drawdownPct = (drawdown / peakCapital) * 100.0;
						// The comparison is strict, so on ties the earliest drawdown and its date
						// are kept.
						if (drawdown > maxDrawdownAbsPeak)
						{
							maxDrawdownAbsPeak = drawdown;
							maxDrawdownPctPeak = drawdownPct;
							maxDrawdownDate = peakIndex >= 0 ? dates[peakIndex] : d.Date;
						}
					}
				}

				// Finds the longest span, in daily entries rather than calendar days, from a new
				// equity high to the first later entry that reaches it again, or to the last entry
				// if it never does. Example: equity 100, 90, 95, 110, 105 gives 3 (index 0 to 3);
				// the high at index 3 never recovers and adds a span of 1. Starting capital itself
				// is not an entry.
				int maxDrawdownDuration = 0;
				double peakValue = double.NegativeInfinity;
				for (int i = 0; i < equity.Count; i++)
				{
					if (equity[i] > peakValue)
					{
						peakValue = equity[i];
						int recoveryIndex = -1;
						for (int j = i + 1; j < equity.Count; j++)
						{
							if (equity[j] >= peakValue)
							{
								recoveryIndex = j;
								break;
							}
						}

						if (recoveryIndex != -1)
						{
							int duration = recoveryIndex - i;
							if (duration > maxDrawdownDuration) maxDrawdownDuration = duration;
						}
						else
						{
							int duration = equity.Count - 1 - i;
							if (duration > maxDrawdownDuration) maxDrawdownDuration = duration;
						}
					}
				}
				daysToRecover = maxDrawdownDuration;
			}

			return (absDrawdown, maxDrawdownPctStart, maxDrawdownPctPeak, maxDrawdownAbsPeak, maxDrawdownDate, daysToRecover);
		}

		/// <summary>
		/// Uses daily PnL amounts rather than percentage returns, population variance (divided by
		/// n) and no risk-free rate, then scales by √252. Fewer than two days, or no variation
		/// between them, returns 0.
		/// </summary>
		private static double ComputeSharpeRatio(List<BBT_RunDailyAggregation> dailyData)
		{
			if (dailyData.Count <= 1) return 0;

			var returns = dailyData.Select(d => (double)(d.Pnl)).ToList();
			double meanReturn = returns.Sum() / returns.Count;
			double variance = 0;
			foreach (double r in returns)
			{
				variance += Math.Pow(r - meanReturn, 2);
			}
			variance = variance / returns.Count;
			double stdDev = Math.Sqrt(variance);

			if (stdDev > 0)
			{
				return (meanReturn / stdDev) * Math.Sqrt(252);
			}
			return 0;
		}

		/// <summary>
		/// Groups are keyed by GroupRunId, falling back to LegGroupId, and trades with neither are
		/// ignored. A group wins or loses on the sign of its summed PnL; a zero sum counts as
		/// neither, but it still lowers the win rate through Total.
		/// </summary>
		private static (int Total, int LossCount, int WinCount, double WinRate) ComputeGroupCounts(List<BBT_RunTradeInfo> trades)
		{
			var groupPnLMap = new Dictionary<string, int>(StringComparer.Ordinal);
			var groupSet = new HashSet<string>(StringComparer.Ordinal);

			foreach (var t in trades)
			{
				long? id = t.GroupRunId ?? t.LegGroupId;
				if (!id.HasValue) continue;
				string key = id.Value.ToString(CultureInfo.InvariantCulture);
				groupSet.Add(key);
				int pnl = JsMathRound(t.Pnl ?? 0);
				int current = groupPnLMap.TryGetValue(key, out var c) ? c : 0;
				groupPnLMap[key] = current + pnl;
			}

			int lossCount = 0;
			int winCount = 0;
			foreach (var kv in groupPnLMap)
			{
				if (kv.Value > 0) winCount++;
				if (kv.Value < 0) lossCount++;
			}

			int total = groupSet.Count;
			double winRate = total > 0 ? ((double)winCount / total) * 100.0 : 0;
			return (total, lossCount, winCount, winRate);
		}

		/// <summary>
		/// Wins and losses are counted per trade, while Total counts distinct keys. Two trades
		/// sharing a key therefore add two to the win or loss count but only one to Total.
		/// </summary>
		private static (int Total, int LossCount, int WinCount, double WinRate) ComputeLegCounts(List<BBT_RunTradeInfo> trades)
		{
			var legSet = new HashSet<string>(StringComparer.Ordinal);
			int lossCount = 0;
			int winCount = 0;

			foreach (var t in trades)
			{
				// Match JS logic:
				// - legKey = LegRunId || LegId || Id
				// - include if has LegRunId OR LegId OR exitType contains "leg"
				bool hasLegRunId = t.LegRunId.HasValue;
				bool hasLegId = t.LegId.HasValue;
				string exitType = (t.ExitType ?? "").ToLowerInvariant();
				bool isLeg = hasLegRunId || hasLegId || exitType.Contains("leg", StringComparison.Ordinal);
				if (!isLeg) continue;

				// The Id fallback applies only to trades admitted because their ExitType contains
				// "leg". Any exit type with that substring qualifies.
				long legKey = t.LegRunId ?? t.LegId ?? t.Id;
				string key = legKey.ToString();
				legSet.Add(key);

				int pnl = JsMathRound(t.Pnl ?? 0);
				if (pnl > 0) winCount++;
				if (pnl < 0) lossCount++;
			}

			int totalLegs = legSet.Count;
			double winRate = totalLegs > 0 ? ((double)winCount / totalLegs) * 100.0 : 0;
			return (totalLegs, lossCount, winCount, winRate);
		}

		/// <summary>
		/// OpenTs is formatted without any time-zone conversion. Otherwise TradeDate is returned
		/// verbatim, even when it is not yyyy-MM-dd, and null when neither is present.
		/// </summary>
		private static string GetOpenDateFromTrade(BBT_RunTradeInfo trade)
		{
			if (trade.OpenTs.HasValue)
			{
				return trade.OpenTs.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			}
			if (!string.IsNullOrWhiteSpace(trade.TradeDate))
			{
				return trade.TradeDate;
			}
			return null;
		}

		/// <summary>
		/// Only exact yyyy-MM-dd parses, giving midnight with Utc kind, so DayOfWeek is the weekday
		/// of that calendar date.
		/// </summary>
		private static bool TryParseIsoDateUtc(string isoDate, out DateTime resultUtc)
		{
			return DateTime.TryParseExact(
				isoDate,
				"yyyy-MM-dd",
				CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
				out resultUtc);
		}

		/// <summary>
		/// Copies each property by hand, so a property added to BBT_RunTradeInfo must be listed
		/// here or the clone carries its default value.
		/// </summary>
		private static BBT_RunTradeInfo CloneTrade(BBT_RunTradeInfo trade)
		{
			return new BBT_RunTradeInfo
			{
				Id = trade.Id,
				LegRunId = trade.LegRunId,
				GroupRunId = trade.GroupRunId,
				LegGroupId = trade.LegGroupId,
				LegId = trade.LegId,
				OpenTs = trade.OpenTs,
				CloseTs = trade.CloseTs,
				OpenMid = trade.OpenMid,
				CloseMid = trade.CloseMid,
				CloseSignedMid = trade.CloseSignedMid,
				ExitPrice = trade.ExitPrice,
				Fees = trade.Fees,
				Slippage = trade.Slippage,
				Quantity = trade.Quantity,
				ExecutionType = trade.ExecutionType,
				OptionType = trade.OptionType,
				StrikeValue = trade.StrikeValue,
				OpenSignedMid = trade.OpenSignedMid,
				Pnl = trade.Pnl,
				TradeDate = trade.TradeDate,
				ExitReason = trade.ExitReason,
				ExitType = trade.ExitType
			};
		}
	}
}
