/*
 * Defines the fixed choice sets for clip capture, archive uploading, audio, fear triggering and
 * the post-death camera, each as a plain enum.
 */
using UnityEngine;

namespace LannoDor
{
    internal enum ArchiveUploadMode
    {
        InOrbit,
        Live,
        ManualOnly
    }

    internal enum AudioQualityMode
    {
        Compact,
        Balanced,
        Crisp,
        Crystal
    }

    internal enum ClipFearSensitivity
    {
        Low,
        Normal,
        High
    }

    internal enum DeathCamMode
    {
        FirstPerson,
        ThirdPerson,
        Vanilla
    }

    /// <summary>
    /// Members get implicit values from zero in declaration order, so reordering any of these enums
    /// changes their numbers.
    /// </summary>
    internal enum CaptureResolutionMode
    {
        Low240p,
        Med384p,
        High480p
    }

    internal enum CaptureQualityMode
    {
        Compact,
        Balanced,
        High
    }
}
