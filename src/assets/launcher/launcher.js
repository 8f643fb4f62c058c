"use strict";

// The launcher page. The window sends it {version, type, payload} messages: "state" carries
// {type: scope or "bootstrap", data}, "window-state" carries {isMaximized} and "reply" answers one
// command by its id. The page sends {id, type, payload} commands through chrome.webview.

const state = {
    account: null, home: null, live: null, history: [], fight: null, character: null,
    pets: null, timers: null, settings: null, system: null
};
let commandSequence = 0;
const pendingReplies = new Map();
let share = null;
let shareHeartbeat = 0;
let selectedPetsKey = null;

const webview = window.chrome && window.chrome.webview;

function send(type, payload, onReply) {
    const id = "c" + (++commandSequence);
    if (onReply) pendingReplies.set(id, onReply);
    if (webview) webview.postMessage({ id, type, payload: payload || {} });
}

// Builds an element; text is always set as text, never parsed as markup.
function el(tag, attributes, ...children) {
    const node = document.createElement(tag);
    for (const [name, value] of Object.entries(attributes || {})) {
        if (value === null || value === undefined || value === false) continue;
        if (name === "className") node.className = value;
        else if (name.startsWith("on")) node.addEventListener(name.slice(2), value);
        else node.setAttribute(name, value === true ? "" : value);
    }
    for (const child of children.flat()) {
        if (child === null || child === undefined || child === false) continue;
        node.append(child instanceof Node ? child : String(child));
    }
    return node;
}

function fill(id, ...children) {
    const target = document.getElementById(id);
    target.replaceChildren(...children.flat().filter(child => child !== null && child !== undefined && child !== false));
}

function number(value) {
    return typeof value === "number" ? value.toLocaleString("pt-BR") : (value ?? "—");
}

function date(value) {
    if (!value) return "—";
    const parsed = new Date(value);
    return isNaN(parsed) ? String(value) : parsed.toLocaleString("pt-BR");
}

function duration(milliseconds) {
    if (typeof milliseconds !== "number") return "—";
    const seconds = Math.max(0, Math.floor(milliseconds / 1000));
    const hours = Math.floor(seconds / 3600);
    const minutes = Math.floor(seconds % 3600 / 60);
    return (hours > 0 ? hours + "h " : "") + String(minutes).padStart(2, "0") + "min " + String(seconds % 60).padStart(2, "0") + "s";
}

function icon(url, fallback) {
    return url ? el("img", { className: "icon", src: url, alt: "" }) : el("span", { className: "icon fallback" }, fallback ?? "?");
}

function field(label, value) {
    return el("div", { className: "field" }, el("span", { className: "muted" }, label), el("strong", {}, value ?? "—"));
}

function button(text, onclick, extraClass) {
    return el("button", { type: "button", className: extraClass, onclick }, text);
}

// Shows any value the page has no dedicated layout for: objects as label/value lists, arrays as
// numbered lists.
function generic(value) {
    if (value === null || value === undefined) return el("span", { className: "muted" }, "—");
    if (Array.isArray(value)) {
        if (value.length === 0) return el("span", { className: "muted" }, "Nenhum item.");
        return el("ol", { className: "generic" }, value.map(item => el("li", {}, generic(item))));
    }
    if (typeof value === "object") {
        return el("dl", { className: "generic" }, Object.entries(value).flatMap(([key, item]) => [el("dt", {}, key), el("dd", {}, generic(item))]));
    }
    if (typeof value === "boolean") return value ? "sim" : "não";
    return typeof value === "number" ? number(value) : String(value);
}

function toast(message, ok) {
    const node = document.getElementById("toast");
    node.textContent = message;
    node.className = "toast " + (ok ? "ok" : "fail");
    node.hidden = false;
    clearTimeout(toast.timer);
    toast.timer = setTimeout(() => { node.hidden = true; }, 5000);
}

// ---------- Pages ----------

function showPage(page) {
    for (const view of document.querySelectorAll(".view")) view.classList.toggle("active", view.id === "view-" + page);
    for (const item of document.querySelectorAll("#sidebar [data-page]")) item.classList.toggle("active", item.dataset.page === page);
    send("app.page", { page });
    if (["pets", "history", "character", "account", "settings"].includes(page)) send("app.refresh", { scope: page });
}

function renderHome() {
    const home = state.home;
    if (!home) { fill("home-body", el("p", { className: "muted" }, "Aguardando dados do jogo.")); return; }
    const character = home.character;
    const counters = home.counters || {};
    const pets = home.pets;
    const latest = home.latestTraining;
    fill("home-body",
        el("div", { className: "card" },
            el("h2", {}, home.status),
            field("Leitura", home.paused ? "pausada" : home.active ? "ativa" : "inativa")),
        character && el("div", { className: "card row" },
            icon(character.iconUrl, character.fallback),
            el("div", {},
                el("h2", {}, character.name),
                el("p", { className: "muted" }, [character.className, "Nível " + character.level, character.server].filter(Boolean).join(" · ")),
                field("Nível de item", number(character.itemLevel)),
                field("Poder de combate", number(character.combatPower)),
                character.updatedAt && field("Atualizado em", date(character.updatedAt)))),
        el("div", { className: "card" }, el("h2", {}, "Conteúdo do dia"), counterFields(counters)),
        pets && el("div", { className: "card" },
            el("h2", {}, "Coleção de pets"),
            field("Coletados", pets.collected + " de " + pets.total),
            el("ul", {}, (pets.priorities || []).map(pet => el("li", { className: "row" },
                icon(pet.iconUrl, "P"), pet.name + " · nível " + pet.level + " · " + number(pet.souls) + " almas" +
                (pet.toNext != null ? " · faltam " + number(pet.toNext) : ""))))),
        latest && el("div", { className: "card" },
            el("h2", {}, "Último combate"),
            field("Alvo", latest.target), field("Conteúdo", latest.encounter), field("Data", latest.savedAt),
            field("Duração", latest.duration), field("Dano total", number(latest.damage)), field("Participantes", latest.participants)));
}

function counterFields(counters) {
    const pair = (done, total) => done == null ? "—" : total == null ? number(done) : number(done) + " / " + number(total);
    return el("div", { className: "fields" },
        field("Odyle", number(counters.odyleTotal)),
        field("Kinah ganho hoje", number(counters.dailyKinahEarned)),
        field("Pontos do Abismo hoje", pair(counters.dailyAbyssPointsEarned, counters.dailyAbyssPointsCap)),
        field("Entradas de masmorra", number(counters.dailyDungeonEntriesRemaining)),
        field("Tentativas de Pesadelo", number(counters.nightmareAttemptsRemaining)),
        field("Tickets de Pesadelo", number(counters.nightmareTickets)),
        field("Chaves do Festival Shugo", number(counters.shugoFestivalKeys)),
        field("Chaves de Invasão Dimensional", number(counters.dimensionalInvasionKeys)),
        field("Tentativas de Ascensão", number(counters.ascensionAttemptsRemaining)),
        field("Tempo no Abismo", counters.abyssTimeRemainingMilliseconds == null ? "—" : duration(counters.abyssTimeRemainingMilliseconds) + (counters.abyssActive ? " (ativo)" : "")),
        field("Suprimentos urgentes", pair(counters.supplyUrgentCompleted, counters.supplyUrgentTotal)),
        field("Suprimentos semanais", pair(counters.supplyWeeklyCompleted, counters.supplyWeeklyTotal)),
        field("Vitórias na arena (solo / equipe)", number(counters.arenaSoloWins) + " / " + number(counters.arenaTeamWins)));
}

function renderLive() {
    const live = state.live;
    if (!live) { fill("live-body", el("p", { className: "muted" }, "Sem combate no momento.")); return; }
    document.getElementById("live-pause").textContent = live.paused ? "Retomar leitura" : "Pausar leitura";
    fill("live-body",
        el("div", { className: "fields" },
            field("Leitura", live.status), field("DPS total", number(Math.round(live.totalDps))), field("Dano total", number(live.totalDamage))),
        el("table", { className: "grid" },
            el("thead", {}, el("tr", {}, ["#", "Jogador", "Classe", "DPS", "Dano", "Parcela"].map(text => el("th", {}, text)))),
            el("tbody", {}, (live.rows || []).map(row => el("tr", {
                className: "clickable", title: "Abrir detalhes",
                onclick: () => send("player.details", { objectId: row.objectId })
            },
                el("td", {}, row.rank || ""), el("td", {}, el("div", { className: "bar", style: "width:" + Math.max(0, Math.min(100, row.fillPercent || 0)) + "%" }), row.nameDisplay),
                el("td", {}, row.className), el("td", {}, row.dpsCompact), el("td", {}, row.damageCompact), el("td", {}, row.shareDisplay))))));
}

function renderShare() {
    if (!share) {
        fill("share-body", "Nenhuma transmissão ativa.");
        return;
    }
    fill("share-body", "Transmitindo em ", el("a", { href: "#", onclick: event => { event.preventDefault(); send("external.open", { url: share.shareUrl }); } }, share.shareUrl));
}

// The share stays open while the page touches it; a page that goes away ends its share.
function startShareHeartbeat() {
    clearInterval(shareHeartbeat);
    shareHeartbeat = setInterval(() => send("share.heartbeat"), 30000);
}

window.addEventListener("pagehide", () => {
    if (share) send("share.stopped");
});

function renderHistory() {
    fill("history-list", (state.history || []).length === 0
        ? el("p", { className: "muted" }, "Nenhum combate salvo.")
        : el("ul", { className: "list" }, state.history.map(fight => el("li", {
            className: "clickable" + (state.fight && state.fight.id === fight.id ? " active" : ""),
            onclick: () => send("history.select", { id: fight.id })
        },
            el("strong", {}, fight.target), el("span", { className: "muted" }, " · " + fight.encounter),
            el("div", { className: "muted" }, fight.savedAt + " · " + fight.duration + " · " + number(fight.damage) + " de dano · " + fight.participants + " jogadores")))));
}

function renderFight() {
    const fight = state.fight;
    if (!fight) { fill("fight-body", el("p", { className: "muted" }, "Selecione um combate.")); renderHistory(); return; }
    const visibility = el("select", {}, el("option", { value: "private" }, "Link privado"), el("option", { value: "public" }, "Público"));
    fill("fight-body",
        el("h2", {}, fight.target),
        el("div", { className: "fields" },
            field("Conteúdo", fight.encounter), field("Tipo", fight.type), field("Data", fight.savedAt), field("Duração", fight.duration),
            field("Dano total", number(fight.damage)), field("Servidor", fight.server)),
        el("div", { className: "toolbar" },
            button("Abrir no medidor", () => send("history.load", { id: fight.id })),
            visibility,
            button("Compartilhar", () => send("history.share", { id: fight.id, visibility: visibility.value })),
            button("Excluir", () => { if (confirm("Excluir este combate do histórico?")) send("history.delete", { id: fight.id }); }, "danger")),
        el("table", { className: "grid" },
            el("thead", {}, el("tr", {}, ["Jogador", "Classe", "Dano", "DPS"].map(text => el("th", {}, text)))),
            el("tbody", {}, (fight.participants || []).map(player => el("tr", { className: player.isSelf ? "self" : null },
                el("td", {}, player.name), el("td", {}, player.className), el("td", {}, number(player.damage)), el("td", {}, number(Math.round(player.dps))))))),
        fight.analysis && el("h2", {}, "Análise"),
        fight.analysis && el("table", { className: "grid" },
            el("thead", {}, el("tr", {}, ["Jogador", "Parcela", "Críticos", "Mortes", "Habilidades que mais causaram dano"].map(text => el("th", {}, text)))),
            el("tbody", {}, (fight.analysis.participants || []).map(player => el("tr", { className: player.isSelf ? "self" : null },
                el("td", {}, player.name), el("td", {}, player.share + "%"), el("td", {}, player.critRate + "%"), el("td", {}, player.deaths ?? 0),
                el("td", {}, (player.skills || []).map(skill => skill.name + " " + number(skill.damage)).join(" · ")))))));
    renderHistory();
}

function renderCharacter() {
    const character = state.character;
    const account = character && character.account;
    const saved = (character && character.savedLogCharacters) || [];
    fill("character-body",
        account ? el("div", { className: "card" },
            el("div", { className: "row" }, icon(account.classIcon, account.classIconFallback),
                el("div", {}, el("h2", {}, account.nickname), el("p", { className: "muted" }, account.subtitle), el("p", { className: "muted" }, account.identity))),
            el("div", { className: "fields" }, field("Nível de item médio", account.energy), field("Nós de Daevanion ativos", number(account.activeDaevanionNodes))),
            el("h2", {}, "Equipamento"),
            el("table", { className: "grid" },
                el("thead", {}, el("tr", {}, ["", "Espaço", "Item", "Grau", "Categoria", "Nível"].map(text => el("th", {}, text)))),
                el("tbody", {}, (account.equipment || []).map(item => el("tr", {},
                    el("td", {}, icon(item.icon, "")), el("td", {}, item.slotName), el("td", {}, item.name), el("td", {}, item.grade),
                    el("td", {}, item.category), el("td", {}, item.itemLevel))))),
            el("h2", {}, "Habilidades"),
            el("ul", { className: "tiles" }, (account.skills || []).map(skill => el("li", {}, icon(skill.icon, ""), skill.name + " · nível " + skill.level))),
            el("h2", {}, "Daevanion"),
            el("ul", { className: "tiles" }, (account.daevanion || []).map(board => el("li", {}, icon(board.activeNodeIcon, ""), board.boardName))))
            : el("p", { className: "muted" }, "Entre no jogo para carregar o personagem atual."),
        el("h2", {}, "Personagens registrados"),
        saved.length === 0 ? el("p", { className: "muted" }, "Nenhum personagem registrado.") : saved.map(item => {
            const profileBox = el("div", { className: "profile" });
            return el("div", { className: "card" },
            el("div", { className: "row" }, icon(item.iconUrl, item.fallback),
                el("div", {},
                    el("h2", {}, item.name + (item.isCurrent ? " (atual)" : "")),
                    el("p", { className: "muted" }, [item.className, "Nível " + item.level, item.server].join(" · ")))),
            el("div", { className: "fields" },
                field("Nível de item", number(item.itemLevel)), field("Poder de combate", number(item.combatPower)),
                field("Visto em", date(item.lastSeenAt)), field("Conferido em", date(item.checkedAt))),
            counterFields(item.counters || {}),
            el("div", { className: "toolbar" }, button("Perfil oficial", () => loadProfile(item, profileBox))),
            profileBox);
        }));
}

function loadProfile(item, box) {
    send("character.profile", { name: item.name, serverId: item.serverId }, reply => {
        if (!reply.ok || !reply.data) return;
        const profile = reply.data;
        box.replaceChildren(
            el("div", { className: "toolbar" },
                profile.shareUrl && button("Copiar link público", () => send("character.share", { url: profile.shareUrl })),
                el("span", { className: "muted" }, (profile.cached ? "Cache oficial · " : "Oficial · ") + date(profile.retrievedAtUtc))),
            el("h3", {}, "Informações"), generic(profile.info),
            el("h3", {}, "Equipamento"), generic(profile.equipment));
    });
}

function renderPets() {
    const pets = state.pets;
    const select = document.getElementById("pets-character");
    if (!pets) { fill("pets-body", el("p", { className: "muted" }, "Aguardando dados dos pets.")); return; }
    const characters = pets.characters || [];
    if (!characters.some(character => character.key === selectedPetsKey)) selectedPetsKey = pets.activeKey ?? (characters[0] && characters[0].key);
    select.replaceChildren(...characters.map(character => el("option", { value: character.key, selected: character.key === selectedPetsKey },
        character.name + " · " + character.serverName)));
    const character = characters.find(item => item.key === selectedPetsKey);
    const owned = new Map(((character && character.pets) || []).map(pet => [pet.id, pet]));
    const pinned = new Set(pets.pinnedPetIds || []);
    const regionNames = new Map(((pets.map && pets.map.regions) || []).map(region => [region.key, region.name]));
    // Each source with the regions it was seen in and when it was last seen.
    const sourceText = source => {
        const seen = (source.sightings || []).map(item => item.seen).sort((a, b) => new Date(a) - new Date(b)).pop();
        const where = [(source.mapKeys || []).map(key => regionNames.get(key) || key).join(", "), seen && "visto em " + date(seen)];
        return source.displayName + (where.some(Boolean) ? " (" + where.filter(Boolean).join(" · ") + ")" : "");
    };
    fill("pets-body",
        el("p", { className: "muted" }, pets.detector ? pets.detector.status : ""),
        character && el("div", { className: "fields" },
            field("Coleção", number(character.collectionObtained) + " / " + number(character.collectionTotal)),
            field("Nível máximo na coleção", number(character.collectionMaxLevel)),
            field("Pets obtidos", number(character.obtained)),
            field("Capturado em", date(character.capturedAtUtc)),
            character.session && field("Nesta sessão", number(character.session.souls) + " almas · " + number(character.session.levelUps) + " níveis · " + number(character.session.newPets) + " novos")),
        el("table", { className: "grid" },
            el("thead", {}, el("tr", {}, ["", "Pet", "Gênero", "Nível", "Almas", "Para o próximo", "Origem", ""].map(text => el("th", {}, text)))),
            el("tbody", {}, (pets.catalog || []).map(pet => {
                const progress = owned.get(pet.id);
                const isPinned = pinned.has(pet.id);
                return el("tr", { className: progress ? null : "missing" },
                    el("td", {}, icon(pet.iconUrl, "P")), el("td", {}, pet.displayName), el("td", {}, pet.genus),
                    el("td", {}, progress ? progress.level : "—"), el("td", {}, progress ? number(progress.souls) : "—"),
                    el("td", {}, progress && progress.toNext != null ? number(progress.toNext) : "—"),
                    el("td", {}, (pet.sources || []).map(sourceText).join(", ")),
                    el("td", {}, button(isPinned ? "Desafixar" : "Fixar", () => send("pets.pin", { petId: pet.id, pinned: !isPinned }))));
            }))));
}

function renderMap() {
    const pets = state.pets;
    const map = pets && pets.map;
    const select = document.getElementById("map-region");
    if (!map) { fill("map-body", el("p", { className: "muted" }, "Aguardando dados do mapa.")); return; }
    select.replaceChildren(...(map.regions || []).map(region => el("option", { value: region.key, selected: region.key === map.regionKey }, region.name)));
    const region = map.region;
    const camera = pets.camera || {};
    const dot = (point, className) => el("span", {
        className: "dot " + className, title: point.name,
        style: "left:" + (point.x / point.mapWidth * 100) + "%;top:" + (point.y / point.mapHeight * 100) + "%"
    });
    fill("map-body",
        region ? el("div", { className: "map", style: "aspect-ratio:" + region.mapWidth + "/" + region.mapHeight },
            ((map.layer && map.layer.points) || []).map(point => dot(point, "point")),
            map.player && dot(map.player, "player"),
            (map.monsters || []).map(point => dot(point, "monster")))
            : el("p", { className: "muted" }, "Região sem mapa."),
        el("div", { className: "fields" },
            field("Região", region ? region.name : map.regionKey),
            field("Posição", camera.x != null ? Math.round(camera.x) + ", " + Math.round(camera.y) : "—"),
            field("Posição lida em", date(map.fixAtUtc)),
            field("Camadas", map.layer ? "carregadas em " + date(map.layer.loadedAtUtc) : "não carregadas")),
        el("h2", {}, "Monstros por perto"),
        el("table", { className: "grid" },
            el("thead", {}, el("tr", {}, ["Monstro", "Distância", "Almas que faltam", ""].map(text => el("th", {}, text)))),
            el("tbody", {}, (camera.monsters || []).map(monster => el("tr", {},
                el("td", {}, monster.name), el("td", {}, monster.distanceMeters != null ? Math.round(monster.distanceMeters) + " m" : "—"),
                el("td", {}, monster.soulsNeeded ?? "—"), el("td", {}, monster.pinned ? "fixado" : ""))))));
}

function renderTimers() {
    const timers = state.timers;
    if (!timers) { fill("timers-body", el("p", { className: "muted" }, "Aguardando os horários.")); return; }
    const volume = document.getElementById("timer-volume");
    if (document.activeElement !== volume) volume.value = Math.round((timers.volume ?? 0.3) * 100);
    const bossList = (title, entries, stateInfo) => el("div", { className: "card" },
        el("h2", {}, title + (stateInfo && stateInfo.badge ? " · " + stateInfo.badge : "")),
        stateInfo && stateInfo.updatedAt && el("p", { className: "muted" }, stateInfo.updatedAt),
        (entries || []).length === 0 ? el("p", { className: "muted" }, "Nenhum chefe no momento.") : el("table", { className: "grid" },
            el("tbody", {}, entries.map(boss => el("tr", {},
                el("td", {}, icon(boss.imageUrl, "")),
                el("td", {}, boss.name, boss.tag ? el("span", { className: "badge" }, boss.tag) : null),
                el("td", {}, boss.map + (boss.enemyTerritory ? " (território inimigo)" : "")),
                el("td", { className: boss.alive ? "alive" : null }, boss.status),
                el("td", {}, button(boss.alertEnabled ? "Desativar alerta" : "Ativar alerta",
                    () => send("timer.boss.toggle", { bossId: boss.id, enabled: !boss.alertEnabled }))))))));
    fill("timers-body",
        el("p", { className: "muted" }, timers.locationName + " · " + timers.updatedAt + " · " + timers.activeSchedules + " ativo(s) de " + timers.scheduledEventCount),
        el("div", { className: "card" },
            el("h2", {}, "Eventos"),
            el("table", { className: "grid" },
                el("thead", {}, el("tr", {}, ["Evento", "Categoria", "Situação", "Horário", "Início", "Fim"].map(text => el("th", {}, text)))),
                el("tbody", {}, (timers.schedules || []).map(schedule => el("tr", { title: [schedule.summary, schedule.observation].filter(Boolean).join(" · ") },
                    el("td", {}, schedule.name, schedule.badge ? el("span", { className: "badge" }, schedule.badge) : null),
                    el("td", {}, schedule.category), el("td", {}, schedule.phase), el("td", {}, schedule.timeLabel),
                    el("td", {}, date(schedule.startsUtc)), el("td", {}, date(schedule.endsUtc))))))),
        bossList("Chefes de campo", timers.fieldBosses, timers.fieldBossState),
        bossList("Conteúdos compartilhados", timers.contentTimers, timers.contentState),
        bossList("Chefes de relíquia", timers.relicTimers, timers.relicState),
        bossList("Invasão do Abismo", timers.abyssTimers, timers.abyssInvasionState));
}

function renderTimerAlerts() {
    const alerts = [["rift", "Fenda"], ["shugo", "Festival Shugo"], ["invasion", "Invasão Dimensional"]];
    fill("timer-alerts",
        alerts.map(([timer, label]) => el("tr", {},
            el("td", {}, label),
            el("td", {}, button("Ativar", () => send("timer.toggle", { timer, enabled: true }))),
            el("td", {}, button("Desativar", () => send("timer.toggle", { timer, enabled: false }))),
            el("td", {}, button("Testar", () => send("timer.test", { timer }))))),
        el("tr", {}, el("td", {}, "Chefes de campo"), el("td", {}), el("td", {}),
            el("td", {}, button("Testar", () => send("timer.test", { timer: "boss" })))));
}

function renderAccount() {
    const account = state.account || { loggedIn: false };
    document.getElementById("account-forms").hidden = account.loggedIn;
    document.getElementById("signout").hidden = !account.loggedIn;
    const discord = document.getElementById("discord");
    discord.hidden = account.loggedIn && account.discordLinked;
    discord.textContent = account.loggedIn ? "Vincular Discord" : "Entrar com Discord";
    fill("account-body", account.loggedIn
        ? el("div", { className: "card row" },
            account.discordAvatarUrl ? el("img", { className: "avatar", src: account.discordAvatarUrl, alt: "" }) : null,
            el("div", {}, el("h2", {}, account.displayName), el("p", { className: "muted" }, account.discordLinked ? "Discord vinculado" : "Discord não vinculado")))
        : el("p", { className: "muted" }, "Entre para sincronizar seus dados, compartilhar combates e alterar as configurações."));
    document.querySelector("#sidebar [data-page=settings]").hidden = !account.loggedIn;
}

function renderSettings() {
    const settings = state.settings;
    if (!settings) return;
    const form = document.getElementById("settings-form").elements;
    form.characterName.value = settings.characterName || "";
    form.adapterId.replaceChildren(...(settings.adapters || []).map(adapter => el("option", { value: adapter.id, selected: adapter.selected }, adapter.name)));
    form.maxPlayers.value = settings.maxPlayers;
    form.recordHistory.checked = settings.recordHistory;
    form.autoReset.checked = settings.autoReset;
    form.hotkey.value = settings.hotkey || "";
    form.lockHotkey.value = settings.lockHotkey || "";
    fill("settings-extra", el("div", { className: "fields" },
        field("Presença no Discord", settings.discordPresence ? "ativa" : "desligada"),
        field("Mostrar ping", settings.showPing ? "sim" : "não"),
        field("Mostrar DPS total", settings.showTotalDps ? "sim" : "não"),
        field("Mostrar vida do chefe", settings.showBossHp ? "sim" : "não"),
        field("Zerar após", settings.autoResetSeconds + " s")));
    const obs = settings.obs || {};
    document.getElementById("obs-toggle").textContent = obs.running ? "Desligar páginas do OBS" : "Ligar páginas do OBS";
    fill("obs-body", obs.running
        ? el("table", { className: "grid" }, el("tbody", {}, (obs.pages || []).map(page => el("tr", {},
            el("td", {}, page.label), el("td", {}, el("code", {}, page.url)),
            el("td", {}, button("Copiar", () => send("obs.copy", { key: page.key }))),
            el("td", {}, button("Abrir", () => send("obs.open", { key: page.key })))))))
        : el("p", { className: "muted" }, "Ligue as páginas para usá-las como fonte de navegador no OBS."));
}

function renderSystem() {
    const system = state.system;
    if (!system) return;
    const update = system.update || {};
    fill("system-body", el("div", { className: "fields" },
        field("Versão", system.version),
        field("Npcap", system.npcapInstalled ? "instalado" : "não instalado"),
        field("Leitura", system.capture),
        field("Atualizações", update.ready ? "versão " + update.version + " pronta para instalar"
            : update.busy ? "verificando..." : update.available ? (update.checkAutomatically ? "automáticas" : "manuais") : "indisponíveis nesta cópia")));
}

const renderers = {
    home: renderHome, live: renderLive, history: renderHistory, fight: renderFight, character: renderCharacter,
    pets: () => { renderPets(); renderMap(); }, timers: renderTimers, account: renderAccount,
    settings: renderSettings, system: renderSystem
};

// ---------- Messages from the window ----------

function receive(message) {
    if (!message || typeof message !== "object") return;
    const payload = message.payload || {};
    if (message.type === "state") {
        if (payload.type === "bootstrap") {
            Object.assign(state, payload.data || {});
            for (const render of Object.values(renderers)) render();
        } else if (payload.type in renderers) {
            state[payload.type] = payload.data;
            renderers[payload.type]();
        }
    } else if (message.type === "window-state") {
        document.getElementById("maximize").textContent = payload.isMaximized ? "❐" : "□";
    } else if (message.type === "reply") {
        toast(payload.message, payload.ok);
        const callback = pendingReplies.get(payload.id);
        pendingReplies.delete(payload.id);
        if (callback) callback(payload);
    }
}

// ---------- Controls ----------

document.addEventListener("click", event => {
    const target = event.target.closest("button");
    if (!target) return;
    if (target.dataset.page) showPage(target.dataset.page);
    else if (target.dataset.refresh) send("app.refresh", { scope: target.dataset.refresh });
    else if (target.dataset.external) send("external.open", { url: target.dataset.external });
    else if (target.dataset.command === "share.start") {
        send("share.start", {}, reply => {
            if (!reply.ok || !reply.data) return;
            share = reply.data;
            startShareHeartbeat();
            renderShare();
        });
    } else if (target.dataset.command === "share.stop") {
        send("share.stop", {}, reply => {
            if (!reply.ok) return;
            share = null;
            clearInterval(shareHeartbeat);
            renderShare();
        });
    } else if (target.dataset.command) send(target.dataset.command);
});

document.getElementById("titlebar").addEventListener("mousedown", event => {
    if (event.button === 0 && !event.target.closest("button")) send("window.drag");
});
document.getElementById("titlebar").addEventListener("dblclick", event => {
    if (!event.target.closest("button")) send("window.maximize");
});

document.getElementById("live-mode").addEventListener("change", event => send("live.mode", { mode: event.target.value }));
document.getElementById("live-scope").addEventListener("change", event => send("live.scope", { scope: event.target.value }));
document.getElementById("live-pvp").addEventListener("change", event => send("live.pvp", { enabled: event.target.checked }));

document.getElementById("history-form").addEventListener("submit", event => {
    event.preventDefault();
    send("history.refresh", {
        search: document.getElementById("history-search").value.trim(),
        includeTraining: document.getElementById("history-training").checked
    });
});

document.getElementById("pets-character").addEventListener("change", event => { selectedPetsKey = event.target.value; renderPets(); });
document.getElementById("map-region").addEventListener("change", event => send("map.region", { region: event.target.value }));
document.getElementById("timer-volume").addEventListener("change", event => send("timer.volume", { volume: Number(event.target.value) }));

document.getElementById("login-form").addEventListener("submit", event => {
    event.preventDefault();
    const fields = event.target.elements;
    send("account.login", { email: fields.email.value, password: fields.password.value });
});

document.getElementById("register-form").addEventListener("submit", event => {
    event.preventDefault();
    const fields = event.target.elements;
    send("account.register", { name: fields.name.value, email: fields.email.value, password: fields.password.value });
});

document.getElementById("settings-form").addEventListener("submit", event => {
    event.preventDefault();
    const form = event.target.elements;
    send("settings.save", {
        characterName: form.characterName.value,
        adapterId: form.adapterId.value,
        maxPlayers: Number(form.maxPlayers.value) || 6,
        recordHistory: form.recordHistory.checked,
        autoReset: form.autoReset.checked,
        hotkey: form.hotkey.value,
        lockHotkey: form.lockHotkey.value
    });
});

if (webview) webview.addEventListener("message", event => receive(event.data));
renderTimerAlerts();
for (const render of Object.values(renderers)) render();
renderShare();
send("app.ready");
showPage("home");
