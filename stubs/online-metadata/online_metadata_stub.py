#!/usr/bin/env python3
"""Stand-in for the online metadata services PririFen calls: the TMDb API (api.themoviedb.org/3) and its images
(image.tmdb.org/t/p), TVmaze (api.tvmaze.com) and OMDb (www.omdbapi.com). It serves only the paths and fields that
TmdbMetadataService, TmdbSeriesMetadataService, TvMazeSeriesMetadataService and OmdbMetadataService read, from
data.json beside this file (OMDb answers are made from its TMDb movies); every image is a blank PNG.

Start:  python3 stubs/online-metadata/online_metadata_stub.py [port]      (no port or 0: a free port)
It prints the environment settings that point PririFen at it, one NAME=VALUE a line. API keys: "keys" in data.json.
"""
import json
import sys
import struct
import unicodedata
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlsplit

DATA = json.loads((Path(__file__).parent / "data.json").read_text(encoding="utf-8"))
KEYS = DATA["keys"]
TMDB_APPENDS = {"credits", "aggregate_credits", "external_ids", "keywords", "alternative_titles", "translations",
                "release_dates", "content_ratings", "videos", "images"}


def blank_png():
    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    header = struct.pack(">IIBBBBB", 1, 1, 8, 2, 0, 0, 0)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", zlib.compress(b"\0\x80\x80\x80")) + chunk(b"IEND", b"")


def image_names(value):
    if isinstance(value, dict):
        return set().union(*map(image_names, value.values())) if value else set()
    if isinstance(value, list):
        return set().union(*map(image_names, value)) if value else set()
    return {value.strip("/")} if isinstance(value, str) and value.endswith(".png") else set()


PNG = blank_png()
IMAGES = image_names(DATA)


def fold(text):
    """Lower case without diacritics, so "pelisky" finds "Pelíšky"."""
    return "".join(c for c in unicodedata.normalize("NFKD", text or "") if not unicodedata.combining(c)).casefold()


def matches(query, *titles):
    return any(fold(query.strip()) in fold(title) for title in titles)


def find(records, record_id, key="id"):
    return next((record for record in records if str(record[key]) == record_id), None)


def tmdb_season(show_id, number):
    show = find(DATA["tmdb_tv"], show_id)
    return show and find(show["seasons"], number, "season_number")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        self.query = {name: values[0] for name, values in parse_qs(url.query).items()}
        self.base = f"http://{self.headers['Host']}"
        parts = [part for part in url.path.split("/") if part]
        routes = {"tmdb": self.tmdb, "tvmaze": self.tvmaze, "omdb": self.omdb, "images": self.image}
        route = routes.get(parts[0]) if parts else None
        status, body = route(parts[1:]) if route else (404, {"error": "Not Found"})
        if isinstance(body, bytes):
            self.send(status, body, "image/png")
        else:
            self.send(status, json.dumps(body, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def send(self, status, payload, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, format, *args):
        pass

    def image(self, parts):
        return (200, PNG) if parts and parts[-1] in IMAGES else (404, {"error": "Not Found"})

    # TMDb: /tmdb/3/...
    def tmdb(self, parts):
        if self.query.get("api_key") != KEYS["tmdb"]:
            return 401, {"success": False, "status_code": 7, "status_message": "Invalid API key: You must be granted a valid key."}
        match parts[1:]:
            case ["search", "movie"]:
                year = self.query.get("year")
                found = [movie for movie in DATA["tmdb_movies"]
                         if matches(self.query.get("query", ""), movie["title"], movie["original_title"])
                         and (year is None or movie["release_date"].startswith(year))]
                return 200, self.page(found, ["id", "title", "original_title", "overview", "release_date", "poster_path"])
            case ["search", "tv"]:
                found = [show for show in DATA["tmdb_tv"] if matches(self.query.get("query", ""), show["name"], show["original_name"])]
                return 200, self.page(found, ["id", "name", "original_name", "overview", "first_air_date", "poster_path"])
            case ["movie", movie_id] if movie := find(DATA["tmdb_movies"], movie_id):
                return 200, self.appended(movie)
            case ["movie", movie_id, "images"] if movie := find(DATA["tmdb_movies"], movie_id):
                return 200, self.images(movie)
            case ["tv", show_id] if show := find(DATA["tmdb_tv"], show_id):
                details = self.appended(show)
                details["seasons"] = [{**{key: value for key, value in season.items() if key != "episodes"}, "episode_count": len(season["episodes"])}
                                      for season in show["seasons"]]
                return 200, details
            case ["tv", show_id, "images"] if show := find(DATA["tmdb_tv"], show_id):
                return 200, self.images(show)
            case ["tv", show_id, "season", number] if season := tmdb_season(show_id, number):
                return 200, self.appended(season)
            case ["tv", show_id, "season", number, "episode", episode_number] if episode := find(
                    (tmdb_season(show_id, number) or {}).get("episodes", []), episode_number, "episode_number"):
                return 200, self.appended(episode)
        return 404, {"success": False, "status_code": 34, "status_message": "The resource you requested could not be found."}

    def page(self, records, fields):
        results = [{field: record.get(field) for field in fields} for record in records]
        return {"results": results}

    def appended(self, record):
        requested = set(self.query.get("append_to_response", "").split(","))
        result = {key: value for key, value in record.items() if key not in TMDB_APPENDS or key in requested}
        if "images" in result:
            result["images"] = self.images(record)
        return result

    def images(self, record):
        languages = self.query.get("include_image_language")
        allowed = None if languages is None else {None if language == "null" else language for language in languages.split(",")}
        kept = {kind: [image for image in images if allowed is None or image["iso_639_1"] in allowed]
                for kind, images in record.get("images", {}).items()}
        return {"posters": [], "backdrops": [], "logos": [], **kept}

    # TVmaze: /tvmaze/...
    def tvmaze(self, parts):
        shows = DATA["tvmaze_shows"]
        match parts:
            case ["search", "shows"]:
                return 200, [{"show": self.show(show)} for show in shows if matches(self.query.get("q", ""), show["name"])]
            case ["shows", show_id] if show := find(shows, show_id):
                return 200, self.show(show)
            case ["shows", show_id, "episodes"] if show := find(shows, show_id):
                return 200, [self.with_image(episode, "guestcrew") for episode in show["episodes"]]
            case ["shows", show_id, "cast"] if show := find(shows, show_id):
                return 200, show["cast"]
            case ["episodes", episode_id, "guestcrew"] if episode := find([episode for show in shows for episode in show["episodes"]], episode_id):
                return 200, episode["guestcrew"]
        return 404, {"name": "Not Found", "message": "", "code": 0, "status": 404}

    def show(self, show):
        return self.with_image(show, "cast", "episodes")

    def with_image(self, record, *left_out):
        result = {key: value for key, value in record.items() if key not in left_out}
        url = f"{self.base}/images/{record['image']}" if record["image"] else None
        result["image"] = {"medium": url, "original": url} if url else None
        return result

    # OMDb: /omdb/?apikey=...&s=...&y=... or &i=...
    def omdb(self, parts):
        if self.query.get("apikey") != KEYS["omdb"]:
            return 401, {"Response": "False", "Error": "Invalid API key!"}
        movies = [self.omdb_movie(movie) for movie in DATA["tmdb_movies"]]
        if "i" in self.query:
            movie = find(movies, self.query["i"], "imdbID")
            return 200, movie or {"Response": "False", "Error": "Incorrect IMDb ID."}
        year = self.query.get("y")
        found = [{key: movie[key] for key in ("Title", "Year", "imdbID", "Poster")} for movie in movies
                 if matches(self.query.get("s", ""), movie["Title"]) and (year is None or movie["Year"] == year)]
        return 200, ({"Search": found} if found
                     else {"Response": "False", "Error": "Movie not found!"})

    def omdb_movie(self, movie):
        credits = movie.get("credits", {})
        names = lambda items: ", ".join(item["name"] for item in items) or "N/A"
        return {
            "Title": movie["title"], "Year": movie["release_date"][:4], "Runtime": f"{movie['runtime']} min",
            "Genre": names(movie.get("genres", [])),
            "Director": names(person for person in credits.get("crew", []) if person["job"] == "Director"),
            "Actors": names(credits.get("cast", [])[:3]), "Plot": movie["overview"],
            "Country": names(movie.get("production_countries", [])), "Production": names(movie.get("production_companies", [])),
            "Poster": f"{self.base}/images{movie['poster_path']}", "imdbID": movie["imdb_id"],
        }


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    base = f"http://127.0.0.1:{server.server_port}"
    print(f"PRIRIFEN_TMDB_API_URL={base}/tmdb/3", f"PRIRIFEN_TMDB_IMAGE_URL={base}/images/t/p",
          f"PRIRIFEN_TVMAZE_API_URL={base}/tvmaze", f"PRIRIFEN_OMDB_API_URL={base}/omdb", sep="\n", flush=True)
    server.serve_forever()
