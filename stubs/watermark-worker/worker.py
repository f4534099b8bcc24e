#!/usr/bin/env python3
"""Stand-in for the video watermark worker (assets/video-watermark/worker.py, not in the repo).

The real worker inpaints with a LaMa model; this replacement speaks the same protocol as
VideoWatermarkStudio.RunWorker and hands the inpainting to OpenCV's cv2.inpaint (Debian's
python3-opencv, python3-numpy). Protocol: argv[1] is a JSON job file with "action" preflight,
detect or render; progress goes to stdout as JSON lines ({"progress": 0..1}, {"status": text},
{"error": text}); the job's "cancel" file appearing means stop; exit code 0 means success.
detect writes a JSON list of boxes (fractions of the frame, with start/end seconds) to "result"
and their count to result + ".count"; render writes "output" (the part start..start+length,
watermark removed and/or added, audio kept).
"""
import json, os, subprocess, sys


def say(**kw):
    print(json.dumps(kw, ensure_ascii=False), flush=True)


def cancelled(job):
    return bool(job.get("cancel")) and os.path.exists(job["cancel"])


def frames(job, start, length, fps):
    w, h = int(job["width"]), int(job["height"])
    cmd = [job["ffmpeg"], "-nostdin", "-v", "error", "-ss", str(start), "-i", job["input"], "-t", str(length),
           "-vf", "scale=%d:%d,setsar=1,fps=%s" % (w, h, fps), "-f", "rawvideo", "-pix_fmt", "bgr24", "-"]
    p = subprocess.Popen(cmd, stdout=subprocess.PIPE)
    size = w * h * 3
    try:
        while True:
            buf = p.stdout.read(size)
            if len(buf) < size:
                break
            yield np.frombuffer(buf, np.uint8).reshape(h, w, 3).copy()
    finally:
        p.stdout.close(); p.wait()


def detect(job):
    """Text-like areas: strong edges closed into wide blobs, sampled once a second and merged over time."""
    duration, boxes = float(job["duration"]), []
    w, h = float(job["width"]), float(job["height"])
    for i, frame in enumerate(frames(job, 0, duration, 1)):
        if cancelled(job):
            sys.exit(3)
        gray = cv2.cvtColor(frame, cv2.COLOR_BGR2GRAY)
        grad = cv2.morphologyEx(gray, cv2.MORPH_GRADIENT, cv2.getStructuringElement(cv2.MORPH_ELLIPSE, (3, 3)))
        _, bw = cv2.threshold(grad, 0, 255, cv2.THRESH_BINARY | cv2.THRESH_OTSU)
        bw = cv2.morphologyEx(bw, cv2.MORPH_CLOSE, cv2.getStructuringElement(cv2.MORPH_RECT, (9, 1)))
        contours, _ = cv2.findContours(bw, cv2.RETR_EXTERNAL, cv2.CHAIN_APPROX_SIMPLE)
        for c in contours:
            x, y, bw_, bh = cv2.boundingRect(c)
            if bw_ < 8 or bh < 6 or bh > h * 0.2 or bw_ < bh * 1.2 or bw_ * bh > w * h * 0.25:
                continue
            box = dict(x=x / w, y=y / h, w=bw_ / w, h=bh / h, start=float(i), end=min(duration, i + 1.0))
            for old in boxes:
                if abs(old["x"] - box["x"]) < 0.02 and abs(old["y"] - box["y"]) < 0.02 and abs(old["w"] - box["w"]) < 0.03 and old["end"] >= i:
                    old["end"] = box["end"]; break
            else:
                boxes.append(box)
        say(progress=min(0.99, (i + 1) / max(1.0, duration)))
    with open(job["result"], "w", encoding="utf-8") as f:
        json.dump(boxes, f)
    with open(job["result"] + ".count", "w") as f:
        f.write(str(len(boxes)))


def mask_for(job, regions, t, shape):
    h, w = shape[:2]
    mask = np.zeros((h, w), np.uint8)
    for r in regions:
        if r.get("enabled", True) and not r.get("protect") and r["start"] <= t <= r["end"]:
            cv2.rectangle(mask, (int(r["x"] * w), int(r["y"] * h)), (int((r["x"] + r["w"]) * w), int((r["y"] + r["h"]) * h)), 255, -1)
    for r in regions:
        if r.get("enabled", True) and r.get("protect") and r["start"] <= t <= r["end"]:
            cv2.rectangle(mask, (int(r["x"] * w), int(r["y"] * h)), (int((r["x"] + r["w"]) * w), int((r["y"] + r["h"]) * h)), 0, -1)
    return cv2.dilate(mask, np.ones((5, 5), np.uint8))


def esc(path):
    return path.replace("\\", "/").replace(":", "\\:").replace("'", "\\'")


def add_filter(job, s, start, tmp):
    if s["Mode"] == "remove":
        return None
    end = s["End"] if s["End"] > 0 else 1e9
    enable = "between(t,%f,%f)" % (s["Start"] - start, end - start)
    alpha = "%.3f" % s["Opacity"]
    if s["Kind"] == "text":
        with open(tmp, "w", encoding="utf-8") as f:
            f.write(s["Text"])
        return ("[0:v]drawtext=fontfile='%s':textfile='%s':fontsize=%d:fontcolor=%s@%s:x=%f*w:y=%f*h:enable='%s'[v]"
                % (esc(job["font"]), esc(tmp), int(s["FontSize"]), s["Color"], alpha, s["X"], s["Y"], enable))
    return ("[2:v]format=rgba,colorchannelmixer=aa=%s,scale=%d:-2[wm];[0:v][wm]overlay=x=%f*W:y=%f*H:enable='%s'[v]"
            % (alpha, max(2, int(s["Size"] * int(job["width"]))), s["X"], s["Y"], enable))


def render(job):
    s, start, length = job["settings"], float(job["start"]), float(job["length"])
    fps = "%.6g" % float(job["fps"])
    regions = list(s.get("Regions") or [])
    if s["Mode"] != "add" and s["Method"] == "auto" and s["AutoEnabled"] and job.get("detections") and os.path.exists(job["detections"]):
        with open(job["detections"], encoding="utf-8") as f:
            regions += json.load(f)
    tmp = job["output"] + ".text.txt"
    graph = add_filter(job, s, start, tmp)
    cmd = [job["ffmpeg"], "-nostdin", "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgr24", "-s", "%dx%d" % (int(job["width"]), int(job["height"])),
           "-r", fps, "-i", "-", "-ss", str(start), "-t", str(length), "-i", job["input"]]
    if graph and s["Kind"] == "image":
        cmd += ["-i", s["ImagePath"]]
    cmd += ["-filter_complex", graph, "-map", "[v]"] if graph else ["-map", "0:v"]
    cmd += ["-map", "1:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-t", str(length), "-movflags", "+faststart", job["output"]]
    enc = subprocess.Popen(cmd, stdin=subprocess.PIPE)
    total, method = max(1.0, length * float(job["fps"])), (cv2.INPAINT_TELEA if s["Quality"] == "ai" else cv2.INPAINT_NS)
    try:
        for i, frame in enumerate(frames(job, start, length, fps)):
            if cancelled(job):
                enc.kill(); sys.exit(3)
            if s["Mode"] != "add":
                mask = mask_for(job, regions, start + i / float(job["fps"]), frame.shape)
                if mask.any():
                    frame = cv2.inpaint(frame, mask, 5 if s["Quality"] == "ai" else 3, method)
            enc.stdin.write(frame.tobytes())
            if i % 10 == 0:
                say(progress=min(0.99, i / total))
    finally:
        enc.stdin.close(); enc.wait()
        if os.path.exists(tmp):
            os.remove(tmp)
    if enc.returncode != 0:
        raise RuntimeError("视频编码失败（%d）" % enc.returncode)
    say(progress=1.0)


def main():
    with open(sys.argv[1], encoding="utf-8-sig") as f:
        job = json.load(f)
    action = job.get("action")
    try:
        global cv2, np
        import cv2, numpy as np
    except ImportError as e:
        say(error="缺少 OpenCV：%s" % e); sys.exit(2)
    if action == "preflight":
        say(status="视频处理组件可用", progress=1.0)
    elif action == "detect":
        detect(job)
    elif action == "render":
        render(job)
    else:
        say(error="未知任务"); sys.exit(2)


if __name__ == "__main__":
    try:
        main()
    except SystemExit:
        raise
    except Exception as e:
        say(error=str(e)); sys.exit(1)
