/*
 * Drives a farm scene through scripted input commands and checks how the follow camera responds.
 * The first test covers yaw turns by key, scroll zoom, holding a key to focus the home, free look
 * and the world grid toggle. The second covers photo mode's flying and screenshot saving. Each
 * step reads state, sends input through game.Do, waits briefly and compares.
 */
using System.IO;
using System.Text.RegularExpressions;
using Fenberio.Exploration;
using UnityEngine;
using Xunit;

namespace Fenberio.Tests
{
    public class CameraTests
    {
        [Fact]
        public void CameraRotatesZoomsAndFocusesTheHome()
        {
            using var game = TestGame.InFarm();
            game.Do("mouse 960 540");
            var follow = UnityEngine.Object.FindObjectOfType<CameraFollow3D>();
            float yaw = follow.transform.rotation.eulerAngles.y;
            game.Do("key E", "wait 1");
            // DeltaAngle gives the signed shortest turn, so a wrap from 350 to 35 degrees still
            // reads as 45; the last argument rounds both values to one decimal place.
            Assert.Equal(45f, Mathf.DeltaAngle(yaw, follow.transform.rotation.eulerAngles.y), 1);

            float zoom = follow.GetZoomNormalized();
            game.Do("scroll 1", "wait 0.5");
            Assert.True(follow.GetZoomNormalized() > zoom);

            game.Do("down H", "wait 0.5");
            Assert.Equal("Home", follow.ActiveFollowTarget.name);
            game.Do("up H", "wait 0.5");
            // Releasing H must hand the follow target back, so the name is only checked to differ
            // from Home.
            Assert.NotEqual("Home", follow.ActiveFollowTarget.name);

            game.Do("key Y", "wait 0.5");
            Vector3 freeLook = follow.transform.position;
            game.Do("scroll 1", "wait 0.5");
            // With free look on, scroll must move the camera's position itself; Y is pressed again
            // afterwards to leave free look.
            Assert.True(Vector3.Distance(freeLook, follow.transform.position) > 0.1f);
            game.Do("key Y", "wait 0.5");

            bool grid = WorldDashedGridOverlay.IsVisible;
            game.Do("press Toggles/WorldGrid");
            Assert.NotEqual(grid, WorldDashedGridOverlay.IsVisible);
        }

        [Fact]
        public void PhotoModeFliesAndSavesAShot()
        {
            using var game = TestGame.InFarm();
            game.Do("key C");
            Assert.True(CameraPhotoModeController.IsActive);
            Transform camera = CameraFollow3D.ActiveCamera.transform;
            Vector3 start = camera.position;
            game.Do("hold W 0.5");
            Assert.True(Vector3.Distance(start, camera.position) > 0.1f);

            game.Do("key Space", "wait 0.5");
            // The saved path is read back from the game log, taken from the first capture group up
            // to the .png ending, then trimmed.
            Match saved = Regex.Match(game.Log.ToString(), @"截图已保存：(.+\.png)");
            Assert.True(saved.Success);
            string path = saved.Groups[1].Value.Trim();
            Assert.True(new FileInfo(path).Length > 0);
            // The shot is deleted after its size is checked, so repeated runs leave no files
            // behind.
            File.Delete(path);

            game.Do("key C");
            Assert.False(CameraPhotoModeController.IsActive);
        }
    }
}
