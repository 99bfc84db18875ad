/*
 * Checks that a loaded device's access level follows the AccessLevels rows of the catalogue. The
 * level can be set by reporting code, by level name and by default, and set and reset through the
 * two activities. Those activities leave the device alone when it requires no level or none is
 * loaded in AccessControl. Each case reads the simulated driver's CurrentAccessLevel after waiting
 * on the device's event or on Settle, since the bus answers outside the test's own calls.
 */
using ActivitiesInterface;
using ActivityContents;
using CapabilitiesModule;
using DevLayer.Activity;
using Languages.Resources;
using Xunit;

namespace DevLayer.Tests
{
    public class AccessLevelTests : IdentifiedDevicesBench
    {
        /// <summary>
        /// The level name from the string resources; the rows below give it reporting code 4, which
        /// is the level the set activity is expected to apply.
        /// </summary>
        private static readonly string SystemOwner = ComponentStrings.DevLayer_Activity_SetAccessLevelActivity_SystemOwner;

        [Fact]
        public void Device_sets_its_access_level_by_id_by_name_and_by_default()
        {
            // Product 1 gets two levels: reporting code 2 named "S9026" and reporting code 4 named
            // SystemOwner.
            Catalogue.Product(1, "Driver 40", "1.0").Level(1, 2, "S9026").Level(1, 4, SystemOwner);
            var driver = Driver("Driver 40", "1.0", null, 7);
            var device = (Device)Identify().ReadDevice;
            var raised = 0;
            device.AccessLevelSet += (s, e) => raised++;

            // By reporting code: 4 reaches the driver as it is.
            device.SetAccessLevel(4);
            WaitUntil(() => raised >= 1, "AccessLevelSet after SetAccessLevel(id)");
            Assert.Equal((byte?)4, driver.CurrentAccessLevel);

            // The default resolves to reporting code 2 here, the "S9026" row.
            device.SetDefaultAccessLevel();
            WaitUntil(() => raised >= 2, "AccessLevelSet after SetDefaultAccessLevel");
            Assert.Equal((byte?)2, driver.CurrentAccessLevel);

            // By name: SystemOwner resolves to its row's reporting code 4.
            device.SetAccessLevel(SystemOwner);
            WaitUntil(() => raised >= 3, "AccessLevelSet after SetAccessLevel(name)");
            Assert.Equal((byte?)4, driver.CurrentAccessLevel);

            // Each request raises the device's event once.
            Settle();
            Assert.Equal(3, raised);
        }

        [Fact]
        public void Activities_set_the_system_owner_level_and_reset_it()
        {
            Catalogue.Product(1, "Driver 40", "1.0").Level(1, 2, "S9026").Level(1, 4, SystemOwner);
            var driver = Driver("Driver 40", "1.0", null, 7);
            var content = new AccessLevelActivityContent { ReadDevice = Identify().ReadDevice };

            // The set activity is expected to apply the SystemOwner level, 4.
            Assert.IsType<SuccessPurpose>(Run(new SetAccessLevelActivity(content, false)));
            Assert.Equal((byte?)4, driver.CurrentAccessLevel);

            // The reset activity leaves the driver with no level at all (null).
            Assert.IsType<SuccessPurpose>(Run(new ResetAccessLevelActivity(content, false)));
            Assert.Null(driver.CurrentAccessLevel);
        }

        [Fact]
        public void Activities_succeed_without_touching_the_device_when_no_level_is_required_or_none_is_defined()
        {
            // Driver 40 has only the SystemOwner level; Driver 75 has no AccessLevels rows.
            Catalogue.Product(1, "Driver 40", "1.0").Level(1, 4, SystemOwner).Product(2, "Driver 75", "2.1");
            var withLevels = Driver("Driver 40", "1.0", null, 7);
            var withoutLevels = Driver("Driver 75", "2.1", null, 3);
            // Both drivers start at 9, so any level the activities did write would show in the
            // final asserts.
            withLevels.CurrentAccessLevel = withoutLevels.CurrentAccessLevel = 9;
            Identify();
            var required = Loaded("Driver 40");
            var notRequired = Loaded("Driver 75");
            Assert.False(notRequired.DeviceProperties.AccessLevelRequired);

            // The levels of the other device are in AccessControl, but this one requires none.
            required.SetAccessLevelsInAccessControl();
            RunBoth(new AccessLevelActivityContent { ReadDevice = notRequired });

            // With the levels cleared, the device that requires one finds none defined, and both
            // activities must still succeed.
            AccessControl.ClearAccessLevels();
            RunBoth(new AccessLevelActivityContent { ReadDevice = required });

            // Settle first, so a write still on the bus would have reached the drivers before they
            // are checked.
            Settle();
            Assert.Equal((byte?)9, withLevels.CurrentAccessLevel);
            Assert.Equal((byte?)9, withoutLevels.CurrentAccessLevel);
        }

        /// <summary>
        /// Runs the set and then the reset activity on the same content; each must end in
        /// SuccessPurpose.
        /// </summary>
        private static void RunBoth(AccessLevelActivityContent content)
        {
            Assert.IsType<SuccessPurpose>(Run(new SetAccessLevelActivity(content, false)));
            Assert.IsType<SuccessPurpose>(Run(new ResetAccessLevelActivity(content, false)));
        }
    }
}
