using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Cameras;
using Attendance;
using Core;

namespace App.Charting;

/// <summary>
/// What the models beside the object detector make of one tracked object over the frames it is
/// seen in: the picture quality (QualityScorer), the likeliest plate and the plate colours of a
/// vehicle (PlateReader, while the channel reads plates) and the colour phrases of the object
/// (001's ColorClassifier; for a person the frame classifier's outputs choose the regions).
/// </summary>
internal sealed class TrackLooks
{
    private readonly List<PlateScheme> schemes = new List<PlateScheme>();
    private readonly PhraseTally phrases = new PhraseTally();
    private double quality = double.NegativeInfinity;

    /// <summary>The likeliest plate read so far; null while none is read.</summary>
    public PlateReader.PlateResult? Plate { get; private set; }

    /// <summary>The plate as stored (Detection2.Plate): series and number, empty while none is read.</summary>
    public string PlateText => Plate?.Plate is (string letter, string digits) ? letter + digits : string.Empty;

    /// <summary>
    /// Detection2.Attributes: the most common plate colours (PlateScheme.Said, the form
    /// PlateClassifier.ExtractCode reads) and the most frequent colour phrase per region.
    /// </summary>
    public string Attributes
    {
        get
        {
            PlateScheme scheme = PlateClassifier.MostCommonScheme(schemes);
            return PhraseTally.JoinNonEmpty(scheme.Known ? scheme.Said : string.Empty, phrases.Said);
        }
    }

    /// <summary>Scores the object's picture in this frame; true when it is the best so far (the first one without the scorer).</summary>
    public async Task<bool> IsBetterPictureAsync(BitmapSource frame, Detection detection, CancellationToken cancellationToken)
    {
        double score = QualityScorer.Shared is { } scorer ? await scorer.ScoreAsync(frame, ToPixels(frame, detection.Box), cancellationToken) : 0;
        if (!(score > quality))
            return false;
        quality = score;
        return true;
    }

    /// <summary>
    /// Looks at the object in one frame: a vehicle's plate while the channel reads plates, the
    /// colours of a vehicle (with plates) or of a person or bag (with person attributes), each
    /// only inside its recognition kind's drawn areas when it has any.
    /// </summary>
    public async Task AddAsync(BitmapSource frame, Detection detection, AnalyticsConfig config, CancellationToken cancellationToken)
    {
        Int32Rect box = ToPixels(frame, detection.Box);
        bool vehicle = Array.IndexOf(DetectionClasses.VehicleClassIds, detection.ClassId) >= 0;
        bool enabled = (vehicle ? config.ReadPlates : config.PersonAttributes)
            && RuleEditor.IsInsideAreas(config, vehicle ? RuleEditor.PlateKind : RuleEditor.AttributeKind, detection.Box.Foot);
        if (vehicle && enabled && PlateReader.Shared is { } reader
            && await reader.ReadAsync(frame, box, detection.ClassId, cancellationToken) is { } read)
        {
            schemes.Add(read.Scheme);
            if (read.Plate != null && (Plate == null || read.Confidence > Plate.Confidence))
                Plate = read;
        }
        if (!enabled || !ColorClassifier.IsTrackedClass(detection.ClassId))
            return;
        (bool head, bool shorts, bool bareLegs) = detection.ClassId == ColorClassifier.Person && FrameClassifier.Shared is { } classifier
            ? DetectionUtil.ParseOutputs(await classifier.ClassifyAsync(frame, box, cancellationToken))
            : default;
        byte[] pixels = ImageOps.CropToBgrBytes(frame, box, box.Width, box.Height);
        phrases.AddPhrases(ColorClassifier.DescribeColors(detection.ClassId, pixels, box.Width, box.Height, enabled, head, shorts, bareLegs));
    }

    /// <summary>A detection box (parts of the frame) in frame pixels, at least one pixel each way.</summary>
    private static Int32Rect ToPixels(BitmapSource frame, BoundingBox box) =>
        ImageOps.FitRegion(frame, new Int32Rect((int)(box.X * frame.PixelWidth), (int)(box.Y * frame.PixelHeight),
            Math.Max(1, (int)Math.Round(box.Width * frame.PixelWidth)), Math.Max(1, (int)Math.Round(box.Height * frame.PixelHeight))), 0);
}
