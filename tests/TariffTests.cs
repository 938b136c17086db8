/*
 * Checks Tariff.getCost, whose arguments are here the end time, start time, current energy,
 * previous energy and previous cost. A flat tariff adds energy used times the full rate to the
 * previous cost. A split tariff spreads energy evenly over the interval and charges the peak rate
 * only inside the time span on listed peak days.
 */
using System;
using RalvoZo.Data;
using Xunit;

namespace RalvoZo.Tests
{
    public class TariffTests
    {
        [Fact]
        public void GetCost_FlatTariff_AddsTheEnergyUsedToTheLastCost()
        {
            var tariff = new Tariff(Rig.FlatTariff);
            var date = new DateTime(2026, 12, 14, 12, 0, 0);

            // 110 - 100 = 10 kWh at 0.15 comes to 1.5, which on top of the previous cost of 5
            // gives 6.5.
            Assert.Equal(5 + 10 * 0.15, tariff.getCost(date, date.AddHours(-1), 110, 100, 5), 9);
        }

        [Fact]
        public void GetCost_SplitTariff_PricesPeakTimeOnPeakDaysOnly()
        {
            var tariff = new Tariff("{\"fullTariff\":0.15,\"fees\":{\"setup\":0.0,\"daily\":0.0},\"splitTariff\":{\"enabled\":true," +
                "\"peak\":0.3,\"offPeak\":0.1,\"timeSpan\":{\"start\":\"18:00\",\"end\":\"21:00\"},\"peakDays\":[1,2,3,4,5]}}");
            // 3 kWh at an even rate from 17:00 to 20:00: one hour off-peak, two in peak time on a
            // Monday; all off-peak on a Sunday.
            var monday = new DateTime(2026, 12, 14, 20, 0, 0);
            var sunday = new DateTime(2026, 12, 13, 20, 0, 0);

            // The result is 0.1 + 0.6 = 0.7. Sunday is not among peak days 1 to 5, so the same
            // interval costs 3 × 0.1 = 0.3.
            Assert.Equal(1 * 0.1 + 2 * 0.3, tariff.getCost(monday, monday.AddHours(-3), 3, 0, 0), 9);
            Assert.Equal(3 * 0.1, tariff.getCost(sunday, sunday.AddHours(-3), 3, 0, 0), 9);
        }
    }
}
