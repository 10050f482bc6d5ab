// Stand-in for the $P point-cloud gesture recognizer library (PDollarGestureRecognizer), which the
// whiteboard uses to turn a freehand stroke into a shape. Written from the whiteboard's calls:
// Point(x, y, strokeId), Gesture(points, name) with its normalisation, PointCloudRecognizer.Classify.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PDollarGestureRecognizer
{
    public class Point
    {
        public float X;
        public float Y;
        public int StrokeID;

        public Point(float x, float y, int strokeId)
        {
            X = x;
            Y = y;
            StrokeID = strokeId;
        }
    }

    /// <summary>
    /// A named point cloud, normalised: scaled to a unit box (keeping its proportions), centred on its
    /// centroid and resampled to SamplingResolution points evenly spaced along its strokes.
    /// </summary>
    public class Gesture
    {
        public const int SamplingResolution = 32;

        public Point[] Points;
        public string Name;

        public Gesture(Point[] points, string gestureName = "")
        {
            Name = gestureName;
            Points = Resample(TranslateToCentroid(Scale(points)), SamplingResolution);
        }

        private static Point[] Scale(Point[] points)
        {
            float minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            float minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            float size = Math.Max(maxX - minX, maxY - minY);
            if (size == 0)
                size = 1;
            return points.Select(p => new Point((p.X - minX) / size, (p.Y - minY) / size, p.StrokeID)).ToArray();
        }

        private static Point[] TranslateToCentroid(Point[] points)
        {
            float cx = points.Average(p => p.X), cy = points.Average(p => p.Y);
            return points.Select(p => new Point(p.X - cx, p.Y - cy, p.StrokeID)).ToArray();
        }

        private static float Distance(Point a, Point b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        private static Point[] Resample(Point[] points, int n)
        {
            float length = 0;
            for (int i = 1; i < points.Length; i++)
                if (points[i].StrokeID == points[i - 1].StrokeID)
                    length += Distance(points[i - 1], points[i]);
            float interval = length / (n - 1);

            List<Point> result = new List<Point> { points[0] };
            List<Point> path = new List<Point>(points);
            float covered = 0;
            for (int i = 1; i < path.Count && interval > 0; i++)
            {
                if (path[i].StrokeID != path[i - 1].StrokeID)
                    continue;
                float d = Distance(path[i - 1], path[i]);
                if (covered + d >= interval && d > 0)
                {
                    float t = (interval - covered) / d;
                    Point q = new Point(path[i - 1].X + t * (path[i].X - path[i - 1].X), path[i - 1].Y + t * (path[i].Y - path[i - 1].Y), path[i].StrokeID);
                    result.Add(q);
                    path.Insert(i, q);
                    covered = 0;
                }
                else
                {
                    covered += d;
                }
            }
            while (result.Count < n)
                result.Add(points[points.Length - 1]);
            return result.Take(n).ToArray();
        }
    }

    public static class PointCloudRecognizer
    {
        /// <summary>
        /// The name of the training gesture whose point cloud lies closest to the candidate's.
        /// </summary>
        public static string Classify(Gesture candidate, Gesture[] trainingSet)
        {
            float best = float.MaxValue;
            string name = string.Empty;
            foreach (Gesture template in trainingSet)
            {
                float d = CloudMatch(candidate.Points, template.Points);
                if (d < best)
                {
                    best = d;
                    name = template.Name;
                }
            }
            return name;
        }

        // Greedy matching tried from several start points, in both directions.
        private static float CloudMatch(Point[] a, Point[] b)
        {
            int n = a.Length;
            int step = (int)Math.Floor(Math.Pow(n, 0.5));
            float min = float.MaxValue;
            for (int i = 0; i < n; i += step)
                min = Math.Min(min, Math.Min(CloudDistance(a, b, i), CloudDistance(b, a, i)));
            return min;
        }

        // Each point of a, from start on, takes the nearest unused point of b; earlier picks weigh more.
        private static float CloudDistance(Point[] a, Point[] b, int start)
        {
            int n = a.Length;
            bool[] used = new bool[b.Length];
            float sum = 0;
            int i = start;
            do
            {
                int index = -1;
                float min = float.MaxValue;
                for (int j = 0; j < b.Length; j++)
                {
                    if (used[j])
                        continue;
                    float d = (a[i].X - b[j].X) * (a[i].X - b[j].X) + (a[i].Y - b[j].Y) * (a[i].Y - b[j].Y);
                    if (d < min)
                    {
                        min = d;
                        index = j;
                    }
                }
                used[index] = true;
                float weight = 1 - ((i - start + n) % n) / (float)n;
                sum += weight * (float)Math.Sqrt(min);
                i = (i + 1) % n;
            } while (i != start);
            return sum;
        }
    }
}
