/*
 * Parses a tariff from a JSON settings string and computes a running cost from successive energy
 * readings. With split tariff off, cost grows by the energy difference times FullTariff. With it
 * on, getCost walks from the previous reading's time to the current one in segments cut at peak
 * start, peak end and midnight. It totals peak and off-peak seconds and charges energy, spread
 * evenly over the interval, at the matching rate. The setup and daily fees are parsed, but getCost
 * does not use them.
 */
using System;
using LitJson;

namespace RalvoZo.Data {
    public class Tariff {
        public double SetupFee;
        public double DailyFee;
        public double FullTariff;
        public double PeakTariff;
        public double OffPeakTariff;
        public bool SplitTariffEnabled;
        public string PeakStartTime = string.Empty;
        public string PeakEndTime = string.Empty;
        public int[] PeakDays = new int[0];
        
        /// <summary>
        /// An empty string leaves every rate at zero and split tariff off. fullTariff, fees and
        /// splitTariff.enabled are read unconditionally; the peak fields are read only when
        /// enabled.
        /// </summary>
        public Tariff (string settings) {
            if (!String.IsNullOrEmpty(settings)){
                JsonData data = JsonMapper.ToObject(settings);
                if (!Object.Equals(data, null)){
                    FullTariff = (double)data["fullTariff"];
                    JsonData fees = data["fees"];
                    SetupFee = (double)fees["setup"];
                    DailyFee = (double)fees["daily"];

                    JsonData splitTariff = data["splitTariff"];
                    SplitTariffEnabled = (bool)splitTariff["enabled"];
                    if (SplitTariffEnabled) {
                        PeakTariff = (double)splitTariff["peak"];
                        OffPeakTariff = (double)splitTariff["offPeak"];

                        JsonData timeSpan = splitTariff["timeSpan"];
                        PeakStartTime = (string)timeSpan["start"];
                        PeakEndTime = (string)timeSpan["end"];

                        // Day numbers run from 1 for Monday to 7 for Sunday, matching getCost. An
                        // empty list keeps PeakDays empty, so no day counts as peak.
                        int itemsCount = splitTariff["peakDays"].Count;
                        if (itemsCount > 0){
                            PeakDays = new int[itemsCount];
                            for (int i = 0; i < itemsCount; i++) PeakDays[i] = (int)splitTariff["peakDays"][i];
                        }
                    }
                }
            }
        }
        
        public double getCost (DateTime date, DateTime lastDate, double energy, double lastEnergy, double lastCost) {
            double cost = 0.0;
            double energyDiff = energy - lastEnergy;
            
            if (SplitTariffEnabled){
                // Peak times must be hour:minute text; each is split on the colon and parsed as
                // integers.
                int[] peakStart = Array.ConvertAll<string, int>(PeakStartTime.Split(':'), new System.Converter<string, int>(int.Parse));
                int[] peakEnd = Array.ConvertAll<string, int>(PeakEndTime.Split(':'), new System.Converter<string, int>(int.Parse));
                
                TimeSpan peakStartSpan = new TimeSpan(peakStart[0], peakStart[1], 0);
                // The end gets 59 seconds, so the window includes its last minute: an end of 20:00
                // runs to 20:00:59.
                TimeSpan peakEndSpan = new TimeSpan(peakEnd[0], peakEnd[1], 59);
                
                DateTime dateCursor = lastDate;
                DateTime peakStartDate = dateCursor.Date.Add(peakStartSpan);
                DateTime peakEndDate = dateCursor.Date.Add(peakEndSpan);
                // The first segment boundaries come from the calendar day of lastDate.
                DateTime dayEndDate = dateCursor.Date.AddDays(1);

                int cursorDay = 0;
                double peakTotalSec = 0;
                double offPeakTotalSec = 0;
                TimeSpan diff = date.Subtract(lastDate);
                // This is energy per second over the whole interval: 3.6 units over 3600 s gives
                // 0.001 per second. Gaps under one second give 0, so their energy is not charged.
                double timeRatio = (diff.TotalSeconds >= 1.0) ? (energyDiff / diff.TotalSeconds) : 0;

                // get peak and off-peak seconds
                while (dateCursor.CompareTo(date) < 0){
                    // Each pass moves the cursor to the next boundary or to date, whichever is
                    // first, and adds the covered seconds to one bucket. For example, on a peak
                    // day with peak 08:00–20:00, going from 07:00 to 09:00 adds 3600 off-peak
                    // seconds, then 3600 peak seconds.
                    cursorDay = (int)dateCursor.DayOfWeek;
                    // DayOfWeek gives Sunday as 0, so it is mapped to 7 to keep days in 1 to 7.
                    cursorDay = (cursorDay == 0) ? 7 : cursorDay;
                    // check if current day is a peak day
                    if (Array.IndexOf(PeakDays, cursorDay) >= 0){
                        // Before peak start the stretch is off-peak, between start and end it is
                        // peak, and after the end it is off-peak until midnight.
                        if (dateCursor.CompareTo(peakStartDate) < 0){
                            offPeakTotalSec += _GetSeconds(ref dateCursor, peakStartDate, date);
                        } else if (dateCursor.CompareTo(peakEndDate) < 0){
                            peakTotalSec += _GetSeconds(ref dateCursor, peakEndDate, date);
                        } else {
                            offPeakTotalSec += _GetSeconds(ref dateCursor, dayEndDate, date);
                        }
                    } else {
                        // do not charge peak tariff on non peak days
                        offPeakTotalSec += _GetSeconds(ref dateCursor, dayEndDate, date);
                    }
                    // Boundaries are recomputed from the cursor's new date, so after crossing
                    // midnight they describe the next day.
                    peakStartDate = dateCursor.Date.Add(peakStartSpan);
                    peakEndDate = dateCursor.Date.Add(peakEndSpan);
                    dayEndDate = dateCursor.Date.AddDays(1);
                }
                
                // calc tariff cost
                cost = lastCost + (timeRatio * offPeakTotalSec * OffPeakTariff) + (timeRatio * peakTotalSec * PeakTariff);
            } else {
                // Without split tariff, the whole energy difference is charged at FullTariff
                // regardless of the time gap.
                cost = lastCost + (energyDiff * FullTariff);
            }
            return cost;
        }

        /// <summary>
        /// Moves current to whichever comes first of limit and packetDate and returns the seconds
        /// covered. On a tie packetDate is used, which ends the caller's loop.
        /// </summary>
        private double _GetSeconds (ref DateTime current, DateTime limit, DateTime packetDate) {
            TimeSpan diffSpan;
            if (limit.CompareTo(packetDate) < 0) {
                diffSpan = limit.Subtract(current);
                current = limit;
            } else {
                diffSpan = packetDate.Subtract(current);
                current = packetDate;
            }
            return diffSpan.TotalSeconds;
        }
    }
}
