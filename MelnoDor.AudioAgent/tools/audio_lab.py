"""DRAROVIO Hub local audio worker: the local library behind "Local audio library" and the Studio workspace.

AudioWorkerExecutor starts it once per request (python -I -B tools/audio_lab.py). It reads one JSON object from
standard input and writes one JSON object to standard output, {"error": "..."} when the request fails. The action
comes from "action", else "type", else "operation", else "list", as in the executor. The catalog is a SQLite
database (WAL, short transactions) in the folder named by DRAROVIO_AUDIO_LAB_DATA, so a discover running in one
process and scanSnapshot calls from another work at the same time. Needs numpy, mutagen and ffmpeg (Debian:
python3-numpy, python3-mutagen, ffmpeg). Original audio is never moved or deleted; writeTags changes tags only,
after a verified backup.
"""
import hashlib, json, os, shutil, sqlite3, subprocess, sys, time, traceback, uuid

MISSING = []
try:
    import numpy as np
except ImportError:
    MISSING.append("numpy (python3-numpy)")
try:
    import mutagen, mutagen.id3
except ImportError:
    MISSING.append("mutagen (python3-mutagen)")

DATA = os.environ.get("DRAROVIO_AUDIO_LAB_DATA", "")
AUDIO = {".wav", ".wave", ".mp3", ".flac", ".ogg", ".oga", ".opus", ".m4a", ".aif", ".aiff", ".aifc"}
TAGS = ("title", "artist", "album", "genre", "bpm")
ID3_FRAMES = {"title": "TIT2", "artist": "TPE1", "album": "TALB", "genre": "TCON", "bpm": "TBPM"}
SEARCHED = ("title", "artist", "album", "genre", "path", "collection", "notes")
PAGE = 100
PREVIEW_SECONDS, PREVIEW_BYTES = 600, 12_500_000
RATE, HOP, FFT, ANALYSIS_SECONDS, MIN_BPM, MAX_BPM = 11025, 64, 512, 300, 50, 220

SCHEMA = """
CREATE TABLE IF NOT EXISTS files (
  id TEXT PRIMARY KEY, path TEXT NOT NULL UNIQUE, size INTEGER NOT NULL, mtime INTEGER NOT NULL, seq INTEGER NOT NULL,
  title TEXT NOT NULL, artist TEXT NOT NULL, album TEXT NOT NULL, genre TEXT NOT NULL, tag_bpm TEXT NOT NULL,
  bpm REAL, strength REAL, alternatives TEXT NOT NULL DEFAULT '[]', review TEXT NOT NULL DEFAULT '',
  status TEXT NOT NULL DEFAULT 'Pending', error TEXT NOT NULL DEFAULT '', sha256 TEXT,
  favorite INTEGER NOT NULL DEFAULT 0, excluded INTEGER NOT NULL DEFAULT 0,
  collection TEXT NOT NULL DEFAULT '', notes TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS files_seq ON files (seq);
CREATE TABLE IF NOT EXISTS scan (id INTEGER PRIMARY KEY CHECK (id = 1), state TEXT NOT NULL,
  found INTEGER NOT NULL, skipped INTEGER NOT NULL, errors INTEGER NOT NULL);
INSERT OR IGNORE INTO scan VALUES (1, 'idle', 0, 0, 0);
PRAGMA user_version = 1;
"""


class Fail(Exception):
    """A request error whose message is shown to the user as it is."""


def connect():
    """Opens the catalog in autocommit mode (every statement is its own short transaction), creating it once."""
    if not DATA: raise Fail("DRAROVIO_AUDIO_LAB_DATA is not set.")
    os.makedirs(DATA, exist_ok=True)
    db = sqlite3.connect(os.path.join(DATA, "catalog.sqlite3"), timeout=30, isolation_level=None)
    db.row_factory = sqlite3.Row
    # The switch to WAL is refused at once, without waiting, while another process opens the new catalog; it is retried.
    while db.execute("PRAGMA journal_mode").fetchone()[0] != "wal":
        try: db.execute("PRAGMA journal_mode = WAL")
        except sqlite3.OperationalError: time.sleep(0.05)
    db.execute("PRAGMA synchronous = NORMAL")
    if db.execute("PRAGMA user_version").fetchone()[0] == 0: db.executescript(SCHEMA)
    return db


def item(r):
    """The file item every caller reads; favorite and excluded are the numbers 1 or 0."""
    return {"id": r["id"], "path": r["path"], "size": r["size"], "mtime": r["mtime"], "bpm": r["bpm"], "strength": r["strength"],
            "status": r["status"], "error": r["error"], "sha256": r["sha256"], "favorite": r["favorite"], "excluded": r["excluded"],
            "collection": r["collection"], "notes": r["notes"],
            "metadata": {"title": r["title"], "artist": r["artist"], "album": r["album"], "genre": r["genre"], "tagBpm": r["tag_bpm"],
                         "tempoAlternatives": json.loads(r["alternatives"]), "tempoReview": r["review"]}}


def record(db, req):
    """The catalog row a request names by id (MainWindow, EmployeeAudioConnection) or localFileId (AudioCompanionService)."""
    row = db.execute("SELECT * FROM files WHERE id = ?", (str(req.get("id") or req.get("localFileId") or ""),)).fetchone()
    if row is None: raise Fail("Unknown local file id. Rescan the folder.")
    return row


def approved(req, path):
    """When the request names approvedRoots or approvedRoot, the path must lie strictly inside one of them."""
    roots = req["approvedRoots"] if "approvedRoots" in req else [req["approvedRoot"]] if "approvedRoot" in req else None
    if roots is None: return
    full = os.path.normcase(os.path.abspath(path))
    if not any(r and full.startswith(os.path.normcase(os.path.abspath(r)).rstrip("/\\") + os.sep) for r in roots):
        raise Fail("This source is outside your approved folders.")


def state(db):
    r = db.execute("SELECT * FROM scan WHERE id = 1").fetchone()
    return {"state": r["state"], "found": r["found"], "skipped": r["skipped"], "errors": r["errors"]}


def sha256(path):
    with open(path, "rb") as f: return hashlib.file_digest(f, "sha256").hexdigest()


def ffmpeg(*args):
    try: p = subprocess.run(["ffmpeg", "-nostdin", "-hide_banner", "-v", "error", *args], capture_output=True)
    except FileNotFoundError: raise Fail("ffmpeg is not installed.")
    if p.returncode: raise Fail("ffmpeg: " + ((p.stderr.decode(errors="replace").strip().splitlines() or ["failed"])[-1]))
    return p.stdout


# Tags: mutagen's easy interfaces (MP3, MP4) and Vorbis comments (FLAC, Ogg) take the names in TAGS;
# WAV and AIFF carry plain ID3 tags, reached through ID3_FRAMES.

def read_tags(path):
    f = mutagen.File(path, easy=True)
    if f is None: raise Fail("Not a readable audio file.")
    out = {}
    for key in TAGS:
        if f.tags is None: values = []
        elif isinstance(f.tags, mutagen.id3.ID3): values = getattr(f.tags.get(ID3_FRAMES[key]), "text", [])
        else: values = f.tags.get(key) or []
        out[key] = str(values[0]).strip() if values else ""
    return out


def write_tags(path, fields):
    f = mutagen.File(path, easy=True)
    if f is None: raise Fail("Not a readable audio file.")
    if f.tags is None: f.add_tags()
    for key, value in fields.items():
        if isinstance(f.tags, mutagen.id3.ID3):
            f.tags.delall(ID3_FRAMES[key])
            if value: f.tags.add(getattr(mutagen.id3, ID3_FRAMES[key])(encoding=3, text=[value]))
        elif value: f.tags[key] = [value]
        elif key in f.tags: del f.tags[key]
    f.save()


def record_file(db, path, collection):
    """Records the file by path with its tags, keeping the id of an existing row; new content resets the analysis.
    Returns False when the tags could not be read (the file is still recorded, with the reason as its error)."""
    st = os.stat(path)
    try: tags, error = read_tags(path), ""
    except Exception as e: tags, error = dict.fromkeys(TAGS, ""), f"Tags unreadable: {e}"
    db.execute("""INSERT INTO files (id, path, size, mtime, seq, title, artist, album, genre, tag_bpm, error, collection)
        VALUES (?, ?, ?, ?, (SELECT COALESCE(MAX(seq), 0) + 1 FROM files), ?, ?, ?, ?, ?, ?, ?)
        ON CONFLICT (path) DO UPDATE SET size = excluded.size, mtime = excluded.mtime, seq = excluded.seq, title = excluded.title,
        artist = excluded.artist, album = excluded.album, genre = excluded.genre, tag_bpm = excluded.tag_bpm, error = excluded.error,
        collection = excluded.collection, bpm = NULL, strength = NULL, alternatives = '[]', review = '', status = 'Pending', sha256 = NULL""",
        (str(uuid.uuid4()), path, st.st_size, int(st.st_mtime), tags["title"] or os.path.basename(path), tags["artist"], tags["album"],
         tags["genre"], tags["bpm"], error, collection))
    return not error


def discover(db, req):
    """Walks each folder (links are not followed), recording new and changed audio files with the folder's name as their
    collection; unchanged files and links count as skipped, unreadable ones as errors. The scan row holds the progress,
    updated after every file."""
    roots = [os.path.abspath(r) for r in req.get("roots") or req.get("folders") or []]
    if not roots: raise Fail("Choose a folder to scan.")
    for root in roots:
        if not os.path.isdir(root): raise Fail(f"Folder not found: {root}")
    n = {"found": 0, "skipped": 0, "errors": 0}

    def progress(state):
        db.execute("UPDATE scan SET state = ?, found = ?, skipped = ?, errors = ? WHERE id = 1", (state, n["found"], n["skipped"], n["errors"]))

    def unreadable(_):
        n["errors"] += 1

    progress("running")
    try:
        for root in roots:
            for folder, dirs, names in os.walk(root, onerror=unreadable):
                dirs.sort()
                for name in sorted(names):
                    if os.path.splitext(name)[1].lower() not in AUDIO: continue
                    path = os.path.join(folder, name)
                    n["found"] += 1
                    try:
                        st = os.lstat(path)
                        old = db.execute("SELECT size, mtime FROM files WHERE path = ?", (path,)).fetchone()
                        if os.path.islink(path) or old is not None and tuple(old) == (st.st_size, int(st.st_mtime)): n["skipped"] += 1
                        elif not record_file(db, path, os.path.basename(root) or root): n["errors"] += 1
                    except (OSError, UnicodeError):
                        n["errors"] += 1
                    progress("running")
    except BaseException:
        progress("failed")
        raise
    progress("done")
    return {"state": state(db)}


def scan_snapshot(db, req):
    """Up to a page of (re)recorded files after the cursor, in recording order, with the scan's progress."""
    cursor = int(req.get("cursor") or 0)
    rows = db.execute("SELECT * FROM files WHERE seq > ? AND excluded = 0 ORDER BY seq LIMIT ?", (cursor, PAGE)).fetchall()
    return {"files": [item(r) for r in rows], "cursor": rows[-1]["seq"] if rows else cursor, "state": state(db)}


def search(req):
    """The SQL condition and values for the request's query, matched as a substring of the searched columns."""
    query = str(req.get("query") or "").strip()
    if not query: return "1", []
    like = "%" + query.replace("\\", "\\\\").replace("%", "\\%").replace("_", "\\_") + "%"
    return "(" + " OR ".join(f"{c} LIKE ? ESCAPE '\\'" for c in SEARCHED) + ")", [like] * len(SEARCHED)


def list_files(db, req):
    cond, args = search(req)
    cond += " AND excluded = ?" + (" AND favorite = 1" if req.get("favorites") else "")
    args.append(1 if req.get("excluded") else 0)
    page = max(0, int(req.get("page") or 0))
    rows = db.execute(f"SELECT * FROM files WHERE {cond} ORDER BY path LIMIT ? OFFSET ?", args + [PAGE, page * PAGE]).fetchall()
    matching = db.execute(f"SELECT COUNT(*) FROM files WHERE {cond}", args).fetchone()[0]
    total, excluded = db.execute("SELECT COUNT(*), COALESCE(SUM(excluded), 0) FROM files").fetchone()
    return {"files": [item(r) for r in rows], "page": page, "matching": matching, "total": total, "excludedCount": excluded, "state": state(db)}


def tempo(x):
    """BPM, strength (0-1), half/double alternatives and a review from mono samples: positive spectral flux of
    log magnitudes gives an onset envelope, whose autocorrelation is searched over MIN_BPM..MAX_BPM with a
    one-octave preference around 120 BPM, then refined on a 0.05 BPM grid by summing eight of its multiples."""
    if len(x) < RATE * 4: raise Fail("Too short to estimate a tempo (under 4 seconds).")
    window, frames, flux, last = np.hanning(FFT), 1 + (len(x) - FFT) // HOP, [], None
    for start in range(0, frames, 2048):
        index = np.arange(start, min(frames, start + 2048))[:, None] * HOP + np.arange(FFT)
        mag = np.log1p(1000 * np.abs(np.fft.rfft(x[index] * window, axis=1)))
        flux.append(np.maximum(mag - np.vstack([mag[:1] if last is None else last, mag[:-1]]), 0).sum(axis=1))
        last = mag[-1:]
    env = np.concatenate(flux)
    env -= env.mean()
    spectrum = np.fft.rfft(env, 2 * len(env))
    ac = np.fft.irfft(spectrum * np.conj(spectrum))[:len(env)]
    if ac[0] <= 1e-9: raise Fail("No rhythm found (silent or steady audio).")
    ac /= ac[0]
    fps = RATE / HOP
    lags = np.arange(int(60 * fps / MAX_BPM), int(60 * fps / MIN_BPM) + 2)
    coarse = 60 * fps / lags[np.argmax(ac[lags] * np.exp(-0.5 * np.log2(60 * fps / lags / 120) ** 2))]
    grid = np.arange(coarse - 3, coarse + 3, 0.05)
    comb = sum(np.interp(k * 60 * fps / grid, np.arange(len(ac)), ac) for k in range(1, 9))
    bpm = float(grid[np.argmax(comb)])
    strength = round(float(np.clip(np.interp(60 * fps / bpm, np.arange(len(ac)), ac), 0, 1)), 3)
    alternatives = [round(bpm / 2, 1), round(bpm * 2, 1)]
    pulse = "Steady pulse" if strength >= 0.5 else "Moderate pulse" if strength >= 0.2 else "Weak pulse; check by ear"
    return round(bpm, 1), strength, alternatives, f"{pulse}. If the feel differs, try half time ({alternatives[0]}) or double time ({alternatives[1]})."


def analyze_file(db, r):
    """Estimates one file's tempo from its decoded audio; a file changed since the scan is re-recorded first."""
    try:
        st = os.stat(r["path"])
        if (st.st_size, int(st.st_mtime)) != (r["size"], r["mtime"]): record_file(db, r["path"], r["collection"])
        x = np.frombuffer(ffmpeg("-i", r["path"], "-t", str(ANALYSIS_SECONDS), "-vn", "-ac", "1", "-ar", str(RATE), "-f", "f32le", "-"), "<f4")
        bpm, strength, alternatives, review = tempo(x.astype(np.float64))
        db.execute("UPDATE files SET sha256 = ?, bpm = ?, strength = ?, alternatives = ?, review = ?, status = 'Analyzed', error = '' WHERE id = ?",
                   (sha256(r["path"]), bpm, strength, json.dumps(alternatives), review, r["id"]))
    except Exception as e:
        db.execute("UPDATE files SET bpm = NULL, strength = NULL, alternatives = '[]', review = '', status = 'Error', error = ? WHERE id = ?",
                   (f"Analysis failed: {e}", r["id"]))


def analyze(db, req):
    """Files named by id (all inside approvedRoots when given), or up to limit files matching the query, an exact path
    first. Without recalculate or force, files already analyzed are left as they are."""
    force = bool(req.get("recalculate") or req.get("force"))
    if "files" in req:
        rows = [record(db, {"id": i}) for i in req["files"]]
        for r in rows: approved(req, r["path"])
    else:
        cond, args = search(req)
        cond += "" if force else " AND status <> 'Analyzed'"
        rows = db.execute(f"SELECT * FROM files WHERE {cond} ORDER BY path <> ?, path LIMIT ?",
                          args + [str(req.get("query") or ""), int(req.get("limit") or 50)]).fetchall()
    todo = [r for r in rows if force or r["status"] != "Analyzed"]
    for r in todo: analyze_file(db, r)
    return {"analyzed": len(todo), "files": [item(record(db, {"id": r["id"]})) for r in rows]}


def preview(db, req):
    """An MP3 of the first 10 minutes, written to previewDirectory when given, else to previews in the data folder."""
    r = record(db, req)
    approved(req, r["path"])
    folder = req.get("previewDirectory") or os.path.join(DATA, "previews")
    os.makedirs(folder, exist_ok=True)
    out = os.path.join(folder, r["id"] + ".mp3")
    part = out + ".part"
    try:
        ffmpeg("-y", "-i", r["path"], "-t", str(PREVIEW_SECONDS), "-vn", "-map_metadata", "-1", "-ac", "2", "-ar", "44100", "-b:a", "128k", "-f", "mp3", part)
        size = os.path.getsize(part)
        if size > PREVIEW_BYTES: raise Fail("The preview would exceed 12,500,000 bytes.")
        os.replace(part, out)
    finally:
        if os.path.exists(part): os.remove(part)
    return {"path": out, "size": size}


def locate(db, req):
    r = record(db, req)
    approved(req, r["path"])
    return {"id": r["id"], "path": r["path"], "exists": os.path.isfile(r["path"])}


def set_flag(column):
    def run(db, req):
        r, value = record(db, req), 1 if req.get(column) else 0
        db.execute(f"UPDATE files SET {column} = ? WHERE id = ?", (value, r["id"]))
        return {"id": r["id"], column: value}
    return run


def write_tags_action(db, req):
    """Backs the original up under the data folder, checks the copy's SHA-256 against the original, then writes the
    given tags (fields from MainWindow, metadata from AudioCompanionService; an empty value removes the tag)."""
    r = record(db, req)
    given = req.get("fields") or req.get("metadata") or {}
    fields = {k: "" if given[k] is None else str(given[k]).strip() for k in TAGS if k in given}
    if not fields: raise Fail("No tags to write.")
    if fields.get("bpm"):
        try: fields["bpm"] = str(round(float(fields["bpm"])))
        except ValueError: raise Fail("BPM must be a number.")
    if not os.path.isfile(r["path"]): raise Fail("The original file is missing. Rescan the folder.")
    backup = os.path.join(DATA, "backups", r["id"], time.strftime("%Y%m%d-%H%M%S-") + uuid.uuid4().hex[:8], os.path.basename(r["path"]))
    os.makedirs(os.path.dirname(backup))
    shutil.copy2(r["path"], backup)
    if sha256(backup) != sha256(r["path"]):
        os.remove(backup)
        raise Fail("The backup did not match the original, so the original was not changed.")
    try: write_tags(r["path"], fields)
    except Exception as e: raise Fail(f"Writing tags failed ({e}). The original before this attempt is backed up at {backup}")
    record_file(db, r["path"], r["collection"])
    db.execute("UPDATE files SET bpm = ?, strength = ?, alternatives = ?, review = ?, status = ?, sha256 = ? WHERE id = ?",
               (r["bpm"], r["strength"], r["alternatives"], r["review"], r["status"], sha256(r["path"]), r["id"]))
    return {"message": f"Tags written. Verified backup of the original: {backup}", "backup": backup, "file": item(record(db, {"id": r["id"]}))}


def health():
    missing = list(MISSING)
    try: version = subprocess.run(["ffmpeg", "-version"], capture_output=True, check=True).stdout.decode(errors="replace").splitlines()[0]
    except (OSError, subprocess.CalledProcessError, IndexError): missing.append("ffmpeg")
    if missing: raise Fail("Audio tools missing: " + ", ".join(missing) + ".")
    return {"ok": True, "numpy": np.__version__, "mutagen": mutagen.version_string, "ffmpeg": version}


ACTIONS = {"discover": discover, "scanSnapshot": scan_snapshot, "list": list_files, "analyze": analyze, "preview": preview,
           "locate": locate, "setFavorite": set_flag("favorite"), "setExcluded": set_flag("excluded"), "writeTags": write_tags_action}


def main():
    try:
        req = json.loads(sys.stdin.buffer.read().decode("utf-8-sig") or "{}")
        action = next((req[k] for k in ("action", "type", "operation") if k in req), "list")
        if action == "health": result = health()
        elif action not in ACTIONS: raise Fail("Unsupported local audio operation.")
        elif MISSING: raise Fail("Audio tools missing: " + ", ".join(MISSING) + ".")
        else: result = ACTIONS[action](connect(), req)
    except Exception as e:
        if not isinstance(e, Fail): traceback.print_exc()
        sys.stdout.write(json.dumps({"error": str(e) if isinstance(e, Fail) else f"{type(e).__name__}: {e}"}))
        return 1
    sys.stdout.write(json.dumps(result))
    return 0


if __name__ == "__main__":
    sys.exit(main())
