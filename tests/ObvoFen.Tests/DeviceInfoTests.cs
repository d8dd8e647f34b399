/*
 * Round-trips a MeterUser through XElement: ToXElement writes LastModifiedDate as year,
 * abbreviated month, day and time, and LoadFromXElement restores an object equal by == with the
 * same date and with PcName shown as FriendlyName.
 */
using System;
using System.Xml.Linq;
using ObvoFen.DeviceInfo;
using Xunit;

namespace ObvoFen.Tests
{
    public class DeviceInfoTests
    {
        [Fact]
        public void MeterUserGoesToXmlAndBack()
        {
            MeterUser user = new MeterUser() { PcName = "BENCH-2", LastModifiedDate = new DateTime(2020, 1, 5, 14, 3, 9) };
            XElement xml = user.ToXElement("Owner");
            Assert.Equal("2020.Jan.05 14:03:09", xml.Element("LastModifiedDate").Value);

            MeterUser copy = new MeterUser();
            copy.LoadFromXElement(xml);
            Assert.True(copy == user);
            Assert.Equal(user.LastModifiedDate, copy.LastModifiedDate);
            Assert.Equal("BENCH-2", copy.FriendlyName);
        }
    }
}
