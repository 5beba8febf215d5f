/*
 * Reads camera tuning from the JSON text that TuningJson.Read returns for camera-tuning.json. The
 * set is accepted only when every number is finite and the ranges fit together.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LabScavs
{
    [System.Serializable] public sealed class CameraTuning
    {
        public string notes;
        public float minZoom, maxZoom, wheelStep, zoomResponse, edgeResponse;
        public float flatZoomStart, closePitchDegrees, nearOrbitDistance, edgeBlendDistance, fitMargin;
        public float wheelUnit, insetLeft, insetRight, insetBottom, insetTop;
        public float positionVisualResponse, positionVisualSnapDistance, positionVisualMaxOffset, positionVisualResetSeconds;
        public static CameraTuning Load()
        {
            CameraTuning t = JsonUtility.FromJson<CameraTuning>(TuningJson.Read("camera-tuning.json"));
            // A null parse or any failed check throws, so callers never receive a partially valid
            // set.
            if (t == null || !t.Valid) throw new InvalidDataException("Camera tuning JSON is invalid.");
            return t;
        }
        /// <summary>
        /// Beyond finiteness, the zoom range is positive and ordered, and flatZoomStart sits inside
        /// it but below maxZoom. Pitch lies strictly between 0 and 90 degrees, each inset is in [0,
        /// 1) with opposite pairs summing below 1, and the visual max offset stays below its snap
        /// distance.
        /// </summary>
        public bool Valid => Finite(minZoom) && Finite(maxZoom) && Finite(wheelStep) && Finite(wheelUnit)
            && Finite(zoomResponse) && Finite(edgeResponse) && Finite(fitMargin) && minZoom > 0
            && maxZoom >= minZoom && Finite(flatZoomStart) && flatZoomStart >= minZoom && flatZoomStart < maxZoom
            && Finite(closePitchDegrees) && closePitchDegrees > 0 && closePitchDegrees < 90
            && Finite(nearOrbitDistance) && nearOrbitDistance > 0 && Finite(edgeBlendDistance) && edgeBlendDistance > 0
            && Finite(positionVisualResponse) && positionVisualResponse > 0 && Finite(positionVisualResetSeconds) && positionVisualResetSeconds > 0
            && Finite(positionVisualSnapDistance) && positionVisualSnapDistance > 0 && Finite(positionVisualMaxOffset)
            && positionVisualMaxOffset > 0 && positionVisualMaxOffset < positionVisualSnapDistance
            && wheelStep > 0 && wheelUnit > 0 && zoomResponse > 0 && edgeResponse > 0 && fitMargin >= 0
            && Inset(insetLeft) && Inset(insetRight) && Inset(insetTop) && Inset(insetBottom)
            && insetLeft + insetRight < 1 && insetTop + insetBottom < 1;
        /// <summary>
        /// NaN and both infinities count as invalid.
        /// </summary>
        static bool Finite(float value) => !(float.IsNaN(value) || float.IsInfinity(value));
        static bool Inset(float value) => Finite(value) && value >= 0 && value < 1;
    }
}
