/*
 * Builds the plate and shaft assembly with AssemblyTests.Rig in each instance's constructor, adds
 * a rotary motor study through SwMotion, and checks the study's result, inspection report and
 * validation messages. Motor always names the study Spin and the motor Drive, so each test reads
 * that one study. Study unwraps the motion section of a JSON result, including a summary level
 * when present, and demands exactly one study. Dispose closes the session and deletes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CymeNia.SolidWorks.Automation;
using Xunit;

namespace SolidWorks.Tests
{
    /// <summary>Job L13: a rotary motor study on the plate and shaft assembly, and the study validation rules.</summary>
    public sealed class MotionTests : IDisposable
    {
        private readonly string folder = Programs.TemporaryFolder("motion");
        private readonly SolidWorksSession session = SwConnect.Connect();

        public MotionTests() { AssemblyTests.Rig(session, folder); }

        public void Dispose()
        {
            session.Dispose();
            Directory.Delete(folder, true);
        }

        private object Motor(double rpm = 60, double seconds = 4, bool calculate = true)
        {
            // Only speed, duration and the calculate flag vary between tests, and play is always
            // requested.
            return SwMotion.AddRotaryMotor(session, "plate", "shaft", rpm, seconds, "Spin", "Drive", 9, 11, 0, 10, calculate: calculate, play: true);
        }

        private static Dictionary<string, object> Study(object result)
        {
            var motion = (Dictionary<string, object>)Programs.Json(result)["motion"];
            // Some results nest the study list under summary. Unwrapping it here lets
            // InspectStudies and ValidateStudy results be read the same way.
            if (motion.ContainsKey("summary")) motion = (Dictionary<string, object>)motion["summary"];
            // Single fails the test when the result holds more or fewer than one study.
            return ((IEnumerable)motion["studies"]).Cast<Dictionary<string, object>>().Single();
        }

        [Fact]
        public void AddRotaryMotorCalculatesAndPlaysTheStudy()
        {
            var result = Programs.Json(Motor());
            Assert.Equal(new object[] { "Spin", "Drive", true, true }, new[] { result["study_name"], result["motor_name"], result["calculated"], result["played"] });
            // A zero duration is rejected as out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => Motor(seconds: 0));
            // With a 20 mm minimum rotor radius no shaft cylinder qualifies, and the message names
            // the component instance shaft-1.
            Assert.Equal("No cylinder face matched component: shaft-1", Assert.Throws<InvalidOperationException>(() => SwMotion.AddRotaryMotor(session, "plate", "shaft", rotorRadiusMinMm: 20)).Message);
        }

        [Fact]
        public void InspectStudiesReportsTheMotorAndFreshResults()
        {
            Motor(120, 2.5);
            var study = Study(SwMotion.InspectStudies(session));
            // The duration is compared as a decimal, so 2.5 matches exactly whatever numeric type
            // the JSON yields. Fresh results mean available is true and out of date is false.
            Assert.Equal(new object[] { "Spin", 1, 2.5m, 1, true, false }, new[] { study["name"], study["studyType"], Convert.ToDecimal(study["durationSeconds"]), study["motorCount"], study["resultsAvailable"], study["resultsOutOfDate"] });
        }

        [Fact]
        public void ValidateStudyPassesTheMotorStudyAndNamesEachFailedCheck()
        {
            Motor();
            Assert.Equal(4.0, Convert.ToDouble(Study(SwMotion.ValidateStudy(session, "Spin", 4, 1, true, 1))["durationSeconds"]));
            // Failures follow a fixed prefix and name the study and the failed check. Study type 3
            // differs from type 1, which inspection reports.
            Assert.Equal("Motion Study validation failed: Spin motor count is below the requirement.", Assert.Throws<InvalidOperationException>(() => SwMotion.ValidateStudy(session, minimumMotorCount: 2)).Message);
            Assert.Contains("Spin StudyType does not match.", Assert.Throws<InvalidOperationException>(() => SwMotion.ValidateStudy(session, expectedStudyType: 3)).Message);
            Assert.Contains("No available Motion Study matched: Other", Assert.Throws<InvalidOperationException>(() => SwMotion.ValidateStudy(session, "Other")).Message);
        }

        [Fact]
        public void AStudyThatWasNotCalculatedHasNoResultsToValidate()
        {
            Motor(calculate: false);
            // Without calculation two checks fail, and their messages are joined by semicolons.
            // Dropping the results requirement lets validation report ok.
            Assert.Equal("Motion Study validation failed: Spin has no readable calculation results.; Spin results are missing or out of date.", Assert.Throws<InvalidOperationException>(() => SwMotion.ValidateStudy(session)).Message);
            Assert.True((bool)Programs.Json(SwMotion.ValidateStudy(session, requireResults: false))["ok"]);
        }
    }
}
