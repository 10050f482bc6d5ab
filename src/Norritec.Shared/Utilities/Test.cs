/*
 * Defines named tests, each holding an object under test, an active-tests value and its last
 * error, plus groups that collect tests. A test's name is the name of its concrete class, so a
 * group accepts at most one test of each class through its + operator.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Norritec.Shared.Utilities
{
    abstract class Test
    {
        protected object systemUnderTest;
        protected ulong activeTests;
        protected string lastError;

        abstract internal bool Run(CancellationToken cancelToken);

        public string Name
        {
            get
            {
                // Comes from the runtime type, so two instances of the same subclass share a name.
                return GetType().Name;
            }
        }

        public object SystemUnderTest
        {
            get
            {
                return systemUnderTest;
            }
            set
            {
                systemUnderTest = value;
            }
        }

        public ulong ActiveTests
        {
            get
            {
                return activeTests;
            }
            set
            {
                activeTests = value;
            }
        }

        public string LastError
        {
            get
            {
                return lastError;
            }
        }
    }

    abstract class TestGroup : Test
    {
        protected List<Test> testList = new List<Test>();

        public Test[] TestList
        {
            get
            {
                // Returns a copy, so changing the array does not change the group.
                Test[] tests = new Test[testList.Count];
                testList.CopyTo(tests);
                return tests;
            }
        }

        public Test this[int index]
        {
            get
            {
                if (index >= 0 && index < testList.Count)
                {
                    return testList[index];
                }
                // An index outside 0 to Count - 1 gives null instead of throwing.
                return null;
            }
        }

        /// <summary>
        /// Returns whether the test was added rather than a new group. For example, `bool added =
        /// group + test;` adds to the group in place and gives false when a test with the same Name
        /// is already present.
        /// </summary>
        public static bool operator +(TestGroup testGroup, Test newTest)
        {
            foreach (Test test in testGroup.testList)
            {
                if (test.Name.Equals(newTest.Name))
                {
                    return false;
                }
            }
            testGroup.testList.Add(newTest);
            return true;
        }
    }
}
