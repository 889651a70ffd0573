/*
 * Collects gameplay counters for one run and builds two JSON-shaped report strings from them.
 * BeginRecord takes a snapshot of the battery level and the real-time clock, and it zeroes the
 * gameplay counters. The public fields are left for callers to set during play. CompileReport then
 * reads those fields together with device info, the app version and the ApplicationController
 * settings. CompileSessionReport writes a shorter record with only the timestamp, a random value,
 * the user and the device fields, and every value in both reports is written as a quoted string.
 */
using UnityEngine;
using System;
using System.Text;

namespace ELNOVIK.ExileSkies {
	public sealed class ESAnalytics : Controller<ESAnalytics> {

		[NonSerialized]
		public string username = string.Empty;

		/// <summary>
		/// Battery level captured at BeginRecord and written as BATTERY_START beside the live level
		/// as BATTERY_END; Unity reports -1 when the level is unavailable.
		/// </summary>
		[NonSerialized]
		private float initBatteryLevel;
		[NonSerialized]
		public int sessionId;
		[NonSerialized]
		public int gameSessionCount;

		/// <summary>
		/// Real-time clock value at BeginRecord; SESSION_TIME subtracts it, so if BeginRecord was
		/// never called it is 0 and SESSION_TIME equals total app time.
		/// </summary>
		[NonSerialized]
		private float startTime;

		[NonSerialized]
		public float timeSpentInLobby;

		[NonSerialized]
		public float timeSpentInSettings;
		
		[NonSerialized]
		public int boostClicks;
		[NonSerialized]
		public int repairClicks;
		[NonSerialized]
		public int cannonClicks;
		[NonSerialized]
		public int swipeCenters;
		[NonSerialized]
		public int swipesCount;
		[NonSerialized]
		public int vibrationCount;
		[NonSerialized]
		public int gyroCenters;
		[NonSerialized]
		public int maxScore;
		[NonSerialized]
		public int experience;
		[NonSerialized]
		public int rank;
		[NonSerialized]
		public int maxRank;
		[NonSerialized]
		public float gyroStartX;
		[NonSerialized]
		public float boostTime;
		[NonSerialized]
		public EXILE_SKIES_DEATH_REASON endReason;

		/// <summary>
		/// Resets only the gameplay counters; username, sessionId, gameSessionCount, the lobby and
		/// settings times and endReason keep their values across runs.
		/// </summary>
		public void BeginRecord() {
			initBatteryLevel = SystemInfo.batteryLevel;
			startTime = Time.realtimeSinceStartup;
			boostClicks = 0;
			repairClicks = 0;
			cannonClicks = 0;
			swipeCenters = 0;
			swipesCount = 0;
			vibrationCount = 0;
			gyroCenters = 0;
			gyroStartX = 0;
			maxScore = 0;
			rank = 0;
			maxRank = 0;
			experience = 0;
			boostTime = 0;
		}

		public void EndRecord() {}

		/// <summary>
		/// Whole seconds since the Unix epoch, taken from the tick difference; the int cast drops
		/// the fractional second.
		/// </summary>
		private int UTime() { return (int)new System.TimeSpan(DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks).TotalSeconds; }

		public string CompileSessionReport() {
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("{");
			stringBuilder.Append("\"UTS\":\"" + UTime() + "\",");
			// Unity's int Range excludes its upper bound, so this value lies between -99999 and
			// 99998.
			stringBuilder.Append("\"R\":\"" + UnityEngine.Random.Range(-99999, 99999) + "\",");
			// Backslashes are escaped before quotes so the backslashes added for quotes are not
			// doubled; for example, a"b becomes a\"b.
			stringBuilder.Append("\"USER\":\"" + username.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",");
			stringBuilder.Append("\"DEVICE_MODEL\":\"" + SystemInfo.deviceModel + "\",");
			stringBuilder.Append("\"OS\":\"" + SystemInfo.operatingSystem + "\",");
			stringBuilder.Append("\"UID\":\"" + SystemInfo.deviceUniqueIdentifier + "\"");
			stringBuilder.Append("}");
			return stringBuilder.ToString();
		}

		public string CompileReport() {
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("{");
			stringBuilder.Append("\"UTS\":\"" + UTime() + "\",");
			stringBuilder.Append("\"R\":\"" + UnityEngine.Random.Range(-99999, 99999) + "\",");
			stringBuilder.Append("\"USER\":\"" + username.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",");
			stringBuilder.Append("\"SESSION_ID\":\"" + sessionId + "\",");
			stringBuilder.Append("\"GAME_SESSIONS\":\"" + gameSessionCount + "\",");
			stringBuilder.Append("\"APP_VER\":\"" + Controller<VersionController>.Instance.Version + "\",");
			stringBuilder.Append("\"APP_TIME\":\"" + Time.realtimeSinceStartup + "\",");
			stringBuilder.Append("\"APP_SET_TIME\":\"" + timeSpentInSettings + "\",");
			stringBuilder.Append("\"APP_LOB_TIME\":\"" + timeSpentInLobby + "\",");
			stringBuilder.Append("\"DEVICE_MODEL\":\"" + SystemInfo.deviceModel + "\",");
			stringBuilder.Append("\"OS\":\"" + SystemInfo.operatingSystem + "\",");
			stringBuilder.Append("\"UID\":\"" + SystemInfo.deviceUniqueIdentifier + "\",");
			// Elapsed real seconds since BeginRecord; for example, a start of 12.5 and a current
			// time of 72.5 give 60.
			stringBuilder.Append("\"SESSION_TIME\":\"" + (Time.realtimeSinceStartup - startTime) + "\",");
			stringBuilder.Append("\"BATTERY_START\":\"" + initBatteryLevel + "\",");
			stringBuilder.Append("\"BATTERY_END\":\"" + SystemInfo.batteryLevel + "\",");
			stringBuilder.Append("\"UI_BOOST\":\"" + boostClicks + "\",");
			stringBuilder.Append("\"UI_REPAIR\":\"" + repairClicks + "\",");
			stringBuilder.Append("\"UI_CANNON\":\"" + cannonClicks + "\",");
			stringBuilder.Append("\"UI_SWIPE_CENTER\":\"" + swipeCenters + "\",");
			stringBuilder.Append("\"UI_SWIPES\":\"" + swipesCount + "\",");
			stringBuilder.Append("\"UI_VIBS\":\"" + vibrationCount + "\",");
			stringBuilder.Append("\"UI_GYRO_CENTER\":\"" + gyroCenters + "\",");
			stringBuilder.Append("\"BOOST_TIME\":\"" + boostTime + "\",");
			stringBuilder.Append("\"GAME_SCORE\":\"" + maxScore + "\",");
			stringBuilder.Append("\"GAME_EXP\":\"" + experience + "\",");
			stringBuilder.Append("\"GAME_RANK\":\"" + rank + "\",");
			stringBuilder.Append("\"GAME_MRANK\":\"" + maxRank + "\",");
			stringBuilder.Append("\"GAME_REASON\":\"" + endReason + "\",");
			stringBuilder.Append("\"GAME_SET_BGM\":\"" + ApplicationController.BGMVolume + "\",");
			stringBuilder.Append("\"GAME_SET_SFX\":\"" + ApplicationController.SFXVolume + "\",");
			// Only a YInvert value of exactly 1 is reported as 1; any other value, such as 0 or
			// -1, becomes 0.
			stringBuilder.Append("\"GAME_SET_INV\":\"" + (ApplicationController.YInvert == 1 ? 1 : 0) + "\",");
			stringBuilder.Append("\"GAME_SET_VIB\":\"" + (ApplicationController.Vibration ? 1 : 0) + "\",");
			stringBuilder.Append("\"GYRO_START_X\":\"" + gyroStartX + "\"");
			stringBuilder.Append("}");
			return stringBuilder.ToString();
		}
	}
}
