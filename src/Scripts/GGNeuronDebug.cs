/*
 * Routes log messages to Unity's console when the GGNeuron singleton reports debug as enabled;
 * otherwise, while GGNeuron reports itself unavailable, messages go into a small ring buffer. Each
 * log call first checks whether the buffer should be flushed, so held messages appear once
 * GGNeuron becomes available with debug on, ahead of the message that triggered the flush.
 * Buffered warnings and errors are flushed at plain log level.
 */
using System;
using ElmeNex.Utils;
using UnityEngine;

namespace ElmeNex.Neuron.Internal {
	public static class GGNeuronDebug {
      /// <summary>
      /// Fixed ring of 10 slots; once full, new messages overwrite the oldest.
      /// </summary>
      private static string[] logsBuffer = new string[10];
      private static int bufferIdx = 0;
      private static bool bufferContainsSomething = false;

		public static void Log(string s) {
         checkIfMustPrintLogsBuffer();
			if( Singleton<GGNeuron>.Instance.IsDebugEnable() ) {
				Debug.Log(s);
			} else {
            checkIfMustAddToBuffer(s);
         }
		}

		public static void LogWarning(string s) {
         checkIfMustPrintLogsBuffer();
			if( Singleton<GGNeuron>.Instance.IsDebugEnable() ) {
				Debug.LogWarning(s);
			} else {
            checkIfMustAddToBuffer(s);
         }
		}

		public static void LogError(string s) {
         checkIfMustPrintLogsBuffer();
			if( Singleton<GGNeuron>.Instance.IsDebugEnable() ) {
				Debug.LogError(s);
			} else {
            checkIfMustAddToBuffer(s);
         }
		}

      /// <summary>
      /// Messages arriving while debug is off but GGNeuron is available are dropped, not buffered.
      /// </summary>
      private static void checkIfMustAddToBuffer(string s) {
         if (Singleton<GGNeuron>.Instance.IsNeuronAvailable() == false) {
            logsBuffer[bufferIdx] = s;
            bufferIdx ++;

            // Wraps the write index to 0 after slot 9, so the 11th message replaces the first.
            if (bufferIdx > logsBuffer.Length-1) {
               bufferIdx = 0;
            }

            bufferContainsSomething = true;
         }
      }

      private static void checkIfMustPrintLogsBuffer() {
         if (bufferContainsSomething && Singleton<GGNeuron>.Instance.IsNeuronAvailable() && Singleton<GGNeuron>.Instance.IsDebugEnable()) {
            bufferContainsSomething = false;
            printLogsBuffer();
         }
      }

      /// <summary>
      /// Prints slots in array order rather than arrival order, so after a wrap the oldest message
      /// may not print first; emptied slots are skipped on later flushes.
      /// </summary>
      private static void printLogsBuffer() {
         for (int i=0; i<logsBuffer.Length; i++) {
            string str = logsBuffer[i];
            if (string.IsNullOrEmpty(str) == false) {
               Debug.Log(str);
               logsBuffer[i] = String.Empty;
            }
         }
      }

	}
}
