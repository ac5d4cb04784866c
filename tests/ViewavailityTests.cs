using GADgetClientDLL;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GADgetClientDLL.Tests
{
    public class ViewavailityTests
    {
        private static GameObject Target(float x, float z)
        {
            GameObject target = new GameObject("target");
            target.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(x, 0, z), new Vector3(4, 4, 0));
            return target;
        }

        [Fact]
        public void ViewCheckCountsTheShareOfTheTargetInTheMainCamerasView()
        {
            Camera.main = new Camera { fieldOfView = 90, aspect = 1 };
            Viewavaility viewavaility = new Viewavaility();
            // At 10 in front the view spans x -10 to 10: a target from 8 to 12 is half in it
            GameObject halfInView = Target(10, 10);

            viewavaility.GetparamLevel(40);
            Assert.True(viewavaility.ISViewCheck(halfInView));
            Assert.False(viewavaility.ISViewCheck(Target(0, -10)));

            viewavaility.GetparamLevel(60);
            Assert.False(viewavaility.ISViewCheck(halfInView));

            viewavaility.GetparamLevel(0);
            Camera.main = null;
            Assert.False(viewavaility.ISViewCheck(halfInView));
        }
    }
}
