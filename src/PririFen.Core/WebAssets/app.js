"use strict";

const $ = id => document.getElementById(id);
const t = (key, ...values) => (texts["Web." + key] ?? key).replace(/\{(\d+)\}/g, (_, index) => values[index]);
const request = { libraryId: "", category: "", searchText: "", genre: "", year: null, quality: "", dubbing: "", subtitles: "",
    favoriteOnly: false, watchState: "", sortBy: "title", sortDirection: "asc", pageNumber: 1, pageSize: 24 };
let currentDetail = null;
let playing = null;
let lastSavedSecond = 0;

async function api(method, path, body) {
    const response = await fetch("/api/" + path, {
        method,
        headers: body ? { "Content-Type": "application/json" } : {},
        body: body ? JSON.stringify(body) : undefined
    });
    if (response.status === 401 && path !== "login") {
        show("login");
        throw new Error("401");
    }
    return response;
}

function element(tag, properties = {}, ...children) {
    const node = Object.assign(document.createElement(tag), properties);
    node.append(...children.filter(child => child !== null));
    return node;
}

function show(view) {
    for (const id of ["login", "catalog", "detail", "player"]) {
        $(id).hidden = id !== view;
    }
    $("signOut").hidden = view === "login";
    if (view !== "player") {
        $("video").pause();
    }
}

function fillSelect(select, options, selected) {
    select.replaceChildren(...options.map(([value, label]) => element("option", { value, textContent: label })));
    select.value = selected ?? "";
}

function artwork(url, hasArtwork, className) {
    return hasArtwork ? element("img", { src: url, className, loading: "lazy", alt: "" }) : element("div", { className });
}

function progressBar(percent) {
    return percent > 0 ? element("div", { className: "progress" }, element("span", { style: `width:${percent}%` })) : null;
}

async function signIn(event) {
    event.preventDefault();
    const form = $("login");
    const response = await api("POST", "login", { username: form.username.value, password: form.password.value });
    if (!response.ok) {
        $("loginError").textContent = t("LoginFailed");
        return;
    }
    form.password.value = "";
    $("loginError").textContent = "";
    $("userName").textContent = (await response.json()).displayName;
    await loadCatalog();
}

async function loadCatalog() {
    const page = await (await api("POST", "catalog", request)).json();
    const form = $("filters");
    const library = page.navigation.find(item => item.libraryId === page.selectedLibraryId);
    const categories = [...new Set((library ? [library] : page.navigation).flatMap(item => item.categories))];
    fillSelect(form.libraryId, [["", t("AllLibraries")], ...page.navigation.map(item => [item.libraryId, item.libraryName])], page.selectedLibraryId);
    fillSelect(form.category, [["", t("AllCategories")], ...categories.map(value => [value, value])], page.selectedCategory);
    fillSelect(form.genre, [["", t("Genre")], ...page.genreOptions.map(value => [value, value])], page.selectedGenre);
    fillSelect(form.year, [["", t("Year")], ...page.yearOptions.map(value => [value, value])], page.selectedYear);
    fillSelect(form.quality, [["", t("Quality")], ...page.qualityOptions.map(value => [value, value])], page.selectedQuality);
    for (const name of ["dubbing", "subtitles"]) {
        const label = t(name[0].toUpperCase() + name.slice(1));
        fillSelect(form[name], [["", label], ["yes", `${label}: ${t("Yes")}`], ["no", `${label}: ${t("No")}`]], page["selected" + name[0].toUpperCase() + name.slice(1)]);
    }
    fillSelect(form.watchState, [["", t("WatchState")], ["unwatched", t("Unwatched")], ["progress", t("InProgress")], ["watched", t("Watched")]], page.selectedWatchState);
    fillSelect(form.sortBy, [["title", t("SortTitle")], ["year", t("Year")], ["added", t("SortAdded")], ["rating", t("SortRating")]], page.selectedSortBy);
    form.searchText.value = page.searchText;
    form.favoriteOnly.checked = page.favoriteOnly;
    form.sortDirection.checked = page.selectedSortDirection === "desc";
    request.pageNumber = page.pageNumber;
    $("cards").replaceChildren(...page.items.map(card => element("article", { className: "card", onclick: () => openDetail(card.artworkObjectId, card.isSeries) },
        artwork("/api/artwork/" + encodeURIComponent(card.artworkObjectId), card.hasArtwork, "poster"),
        progressBar(card.playbackProgressPercent),
        element("h3", { textContent: (card.isFavorite ? "★ " : "") + card.title }),
        element("p", { textContent: card.isSeries ? t("SeriesInfo", card.seasonCount, card.episodeCount) : [card.year, card.videoQuality].filter(Boolean).join(" · ") }))));
    if (page.items.length === 0) {
        $("cards").append(element("p", { textContent: t("NoResults") }));
    }
    $("pageInfo").textContent = t("PageOf", page.pageNumber, page.totalPages);
    $("previousPage").disabled = page.pageNumber <= 1;
    $("nextPage").disabled = page.pageNumber >= page.totalPages;
    show("catalog");
}

function readFilters(event) {
    const form = $("filters");
    for (const name of ["libraryId", "category", "searchText", "genre", "quality", "dubbing", "subtitles", "watchState", "sortBy"]) {
        request[name] = form[name].value;
    }
    request.year = form.year.value ? Number(form.year.value) : null;
    request.favoriteOnly = form.favoriteOnly.checked;
    request.sortDirection = form.sortDirection.checked ? "desc" : "asc";
    request.pageNumber = 1;
    event.preventDefault();
    loadCatalog();
}

async function openDetail(objectId, isSeries) {
    const response = await api("GET", `detail/${encodeURIComponent(objectId)}?series=${isSeries}`);
    if (!response.ok) {
        return loadCatalog();
    }
    const detail = currentDetail = await response.json();
    const id = encodeURIComponent(detail.objectId);
    const action = key => element("button", { textContent: t(key), onclick: () => updateState(detail.objectId, detail.isSeries, key) });
    const facts = [detail.year, detail.genre, detail.runtimeMinutes ? detail.runtimeMinutes + " min" : "", detail.videoQuality,
        detail.dubbing && `${t("Dubbing")}: ${detail.dubbing}`, detail.subtitles && `${t("Subtitles")}: ${detail.subtitles}`];
    $("detail").replaceChildren(element("div", {},
        element("button", { textContent: t("Back"), onclick: loadCatalog }),
        detail.hasBackdrop ? element("img", { src: `/api/asset/${id}/backdrop`, className: "backdrop", alt: "" }) : null,
        element("div", { className: "detail" },
            artwork(`/api/asset/${id}/poster`, detail.hasPoster, "poster"),
            element("div", {},
                element("h2", { textContent: detail.title }),
                element("p", { className: "muted", textContent: [detail.originalTitle, ...facts].filter(Boolean).join(" · ") }),
                element("p", { textContent: detail.description }),
                element("p", { className: "muted", textContent: [detail.director, detail.actors].filter(Boolean).join(" · ") }),
                element("div", { className: "actions" },
                    detail.canPlay ? element("button", { textContent: t("Play"), onclick: () => play(detail.objectId, detail.title, 0) }) : null,
                    detail.canPlay && detail.playbackPositionSeconds > 0 && !detail.isWatched
                        ? element("button", { textContent: t("Resume"), onclick: () => play(detail.objectId, detail.title, detail.playbackPositionSeconds) }) : null,
                    detail.isFavorite ? action("RemoveFavorite") : action("AddFavorite"),
                    action("MarkWatched"),
                    action("ResetProgress")),
                element("div", { className: "actors" }, ...detail.actorPhotos.map(actor => element("figure", {},
                    element("img", { src: `/api/asset/${id}/actor?index=${actor.index}`, alt: "" }),
                    element("figcaption", { textContent: actor.name })))))),
        ...detail.seasons.map(season => element("section", {},
            element("h3", { textContent: [t("Season", season.seasonNumber), season.title].filter(Boolean).join(" – ") }),
            ...season.episodes.map(episode => element("div", { className: "episode" + (episode.isWatched ? " watched" : "") },
                artwork(`/api/asset/${encodeURIComponent(episode.objectId)}/thumbnail`, episode.hasArtwork, "thumbnail"),
                element("div", {},
                    element("strong", { textContent: `${episode.code} ${episode.title}` }),
                    element("p", { className: "muted", textContent: episode.description }),
                    progressBar(episode.playbackProgressPercent)),
                element("div", { className: "actions" },
                    episode.canPlay ? element("button", { textContent: t("Play"), onclick: () => play(episode.objectId, episode.title, 0) }) : null,
                    episode.canPlay && episode.playbackProgressPercent > 0 && !episode.isWatched
                        ? element("button", { textContent: t("Resume"), onclick: () => resume(episode.objectId, episode.title) }) : null,
                    element("button", {
                        textContent: episode.isWatched ? t("ResetProgress") : t("MarkWatched"),
                        onclick: () => updateState(episode.objectId, false, episode.isWatched ? "ResetProgress" : "MarkWatched")
                    }))))))));
    show("detail");
}

async function updateState(objectId, series, action) {
    await api("POST", `state/${encodeURIComponent(objectId)}?series=${series}&action=${action}`);
    await openDetail(currentDetail.objectId, currentDetail.isSeries);
}

async function resume(objectId, title) {
    const detail = await (await api("GET", `detail/${encodeURIComponent(objectId)}`)).json();
    await play(objectId, title, detail.playbackPositionSeconds);
}

async function play(objectId, title, startSeconds) {
    const id = encodeURIComponent(objectId);
    saveProgress(true);
    playing = { objectId, startSeconds, audio: "", video: "", preparing: false };
    lastSavedSecond = 0;
    $("playerTitle").textContent = title;
    $("playerMessage").textContent = "";
    $("download").href = `/api/download/${id}`;
    $("video").replaceChildren();
    show("player");
    setSource();
    const [audio, video, subtitles, chapters, next] = await Promise.all(
        ["audio", "video", "subtitles", "chapters", "next"].map(async path => {
            const response = await api("GET", `${path}/${id}`);
            return response.status === 204 ? null : response.json();
        }));
    fillSelect($("audioTracks"), [["", t("AudioTrack")], ...audio.map(track =>
        [track.index, [track.title, track.language, track.codec, track.channels ? track.channels + "ch" : ""].filter(Boolean).join(" · ")])], "");
    fillSelect($("videoTracks"), [["", t("VideoTrack")], ...video.map(track =>
        [track.index, [track.title, track.codec, track.width + "×" + track.height].filter(Boolean).join(" · ")])], "");
    fillSelect($("subtitleTracks"), [["", t("SubtitlesOff")], ...subtitles.map(track =>
        [`${track.source}/${track.index}`, track.label || track.language])], "");
    fillSelect($("chapters"), [["", t("Chapter")], ...chapters.map(chapter =>
        [chapter.startSeconds, `${formatTime(chapter.startSeconds)} ${chapter.title}`])], "");
    $("audioTracks").hidden = audio.length < 2;
    $("videoTracks").hidden = video.length < 2;
    $("chapters").hidden = chapters.length === 0;
    $("nextEpisode").hidden = !next;
    if (next) {
        $("nextEpisode").textContent = t("NextEpisode", `${next.code} ${next.title}`);
        $("nextEpisode").onclick = () => play(next.objectId, next.title, 0);
    }
}

function sourceQuery() {
    return new URLSearchParams(Object.entries({ audio: playing.audio, video: playing.video }).filter(([, value]) => value !== "")).toString();
}

function setSource() {
    const video = $("video");
    video.src = `/api/stream/${encodeURIComponent(playing.objectId)}?${sourceQuery()}`;
}

async function prepareSource() {
    if (!playing || playing.preparing) {
        return;
    }
    const current = playing;
    current.preparing = true;
    const path = `source/${encodeURIComponent(current.objectId)}?${sourceQuery()}`;
    let status = await (await api("POST", path)).json();
    while (status.state === "Preparing" && playing === current) {
        $("playerMessage").textContent = t("Preparing", Math.floor(status.percent));
        await new Promise(resolve => setTimeout(resolve, 1000));
        status = await (await api("GET", path)).json();
    }
    current.preparing = false;
    if (playing !== current) {
        return;
    }
    if (status.state === "Ready") {
        $("playerMessage").textContent = "";
        setSource();
    } else {
        $("playerMessage").textContent = t("PreparationFailed", status.error);
    }
}

function saveProgress(force) {
    const video = $("video");
    const second = Math.floor(video.currentTime);
    if (!playing || !video.duration || (!force && Math.abs(second - lastSavedSecond) < 10)) {
        return;
    }
    lastSavedSecond = second;
    api("POST", `progress/${encodeURIComponent(playing.objectId)}`, { positionSeconds: second, durationSeconds: Math.floor(video.duration) });
}

function selectSubtitle() {
    const video = $("video");
    video.querySelectorAll("track").forEach(track => track.remove());
    const value = $("subtitleTracks").value;
    if (value) {
        const track = element("track", { kind: "subtitles", src: `/api/subtitle/${encodeURIComponent(playing.objectId)}/${value}`, default: true });
        video.append(track);
        track.track.mode = "showing";
    }
}

function formatTime(seconds) {
    return new Date(seconds * 1000).toISOString().substring(11, 19);
}

document.querySelectorAll("[data-text]").forEach(node => node.textContent = t(node.dataset.text.substring(4)));
document.querySelectorAll("[data-placeholder]").forEach(node => node.placeholder = t(node.dataset.placeholder.substring(4)));
$("login").addEventListener("submit", signIn);
$("filters").addEventListener("change", readFilters);
$("filters").addEventListener("submit", readFilters);
$("previousPage").onclick = () => { request.pageNumber--; loadCatalog(); };
$("nextPage").onclick = () => { request.pageNumber++; loadCatalog(); };
$("signOut").onclick = async () => { await api("POST", "logout"); $("userName").textContent = ""; show("login"); };
$("closePlayer").onclick = () => { saveProgress(true); playing = null; openDetail(currentDetail.objectId, currentDetail.isSeries); };
$("audioTracks").onchange = () => { playing.audio = $("audioTracks").value; playing.startSeconds = $("video").currentTime; setSource(); };
$("videoTracks").onchange = () => { playing.video = $("videoTracks").value; playing.startSeconds = $("video").currentTime; setSource(); };
$("subtitleTracks").onchange = selectSubtitle;
$("chapters").onchange = () => { $("video").currentTime = Number($("chapters").value); };
$("video").addEventListener("error", prepareSource);
$("video").addEventListener("loadedmetadata", () => { $("video").currentTime = playing.startSeconds; selectSubtitle(); });
$("video").addEventListener("timeupdate", () => saveProgress(false));
$("video").addEventListener("pause", () => saveProgress(true));
$("video").addEventListener("ended", () => saveProgress(true));
api("GET", "session").then(async response => {
    $("userName").textContent = (await response.json()).displayName;
    await loadCatalog();
}).catch(() => show("login"));
