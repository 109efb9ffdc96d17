namespace Attendance;

/// <summary>
/// Dekodowanie wyjścia modelu detekcji (siatki o krokach 8/16/32, objectness i wyniki klas),
/// NMS w obrębie klasy i przeliczenie do współrzędnych klatki znormalizowanych do 0..1. Brak stanu poza argumentami.
/// </summary>
public static class Detector {
	public static readonly int[] GridStrides = [8, 16, 32]; // kroki siatek głów detekcji

	/// <summary>
	/// Rows are read stride by stride, starting with 8, and row by row within each grid. With
	/// inputSize 640 that is 80*80 + 40*40 + 20*20 = 8400 rows.
	/// </summary>
	public static IReadOnlyList<Detection> Decode(ReadOnlySpan<float> output, int inputSize, int classCount, double scale, int frameWidth, int frameHeight, double minScore, double iouThreshold = 0.45) {
		// output - wiersze po (5 + classCount) wartości: x, y, log w, log h, objectness, wyniki klas,
		// inputSize - rozmiar wejścia modelu, scale - skala klatki do wejścia modelu,
		// frameWidth, frameHeight - wymiary klatki.
		int rowLength = 5 + classCount;
		List<Detection> detections = [];
		int cell = 0;
		foreach (int stride in GridStrides) {
			for (int gridSize = inputSize / stride, gy = 0; gy < gridSize; gy++)
				for (int gx = 0; gx < gridSize; gx++, cell++) {
					int offset = cell * rowLength;
					// If the output is shorter than the grids, decoding stops and only the cells
					// already read go to suppression.
					if (offset + rowLength > output.Length) return Suppress(detections, iouThreshold);
					float objectness = output[offset + 4];
					// Objectness is checked before scanning the classes, so weak cells cost one
					// read.
					if (objectness < minScore) continue;
					// najlepsza klasa dla tej komórki siatki (pomnożona przez objectness = Score)
					int bestClass = -1; float bestScore = 0;
					// The comparison is strict, so a class scoring 0 is never chosen. If no known
					// class scores above 0, bestClass stays -1 and the cell is dropped.
					for (int c = 0; c < classCount; c++) if (DetectionClasses.IsKnownClass(c) && output[offset + 5 + c] > bestScore) { bestScore = output[offset + 5 + c]; bestClass = c; }
					float score = objectness * bestScore;
					if (bestClass < 0 || score < minScore) continue;
					// The offsets are relative to the cell. With stride 16, gx 3 and offset 0.5,
					// cx = 56 model pixels.
					float cx = (output[offset] + gx) * stride, cy = (output[offset + 1] + gy) * stride; // w pikselach modelu
					double w = Math.Exp(output[offset + 2]) * stride, h = Math.Exp(output[offset + 3]) * stride;
					// Dividing by scale gives frame pixels. Dividing by the frame size then gives
					// 0..1, and clamping trims boxes that cross the edge.
					double x1 = Math.Clamp((cx - w / 2) / scale / frameWidth, 0, 1), y1 = Math.Clamp((cy - h / 2) / scale / frameHeight, 0, 1);
					double x2 = Math.Clamp((cx + w / 2) / scale / frameWidth, 0, 1), y2 = Math.Clamp((cy + h / 2) / scale / frameHeight, 0, 1);
					// On a frame 1920 wide, .003 is about 5.8 px.
					if (x2 - x1 < .003 || y2 - y1 < .003) continue; // odrzucenie zbyt małych ramek
					detections.Add(new Detection(bestClass, score, new(x1, y1, x2 - x1, y2 - y1)));
				}
		}
		return Suppress(detections, iouThreshold);
	}

	public static IReadOnlyList<Detection> Suppress(IEnumerable<Detection> detections, double iouThreshold) {
		List<Detection> kept = [];
		// Candidates are visited from the highest score down, so the strongest box of each
		// overlapping group is the one kept. This compares every candidate with every kept box.
		foreach (Detection candidate in detections.OrderByDescending(d => d.Score)) { // NMS wyłącznie w obrębie tej samej klasy
			bool distinct = true;
			foreach (Detection other in kept) if (other.Kind == candidate.Kind && other.Box.IntersectionOverUnion(candidate.Box) > iouThreshold) { distinct = false; break; } // IoU > próg = ten sam obiekt
			if (distinct) kept.Add(candidate);
		}
		return kept;
	}
}
