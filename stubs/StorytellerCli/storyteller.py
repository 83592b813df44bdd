#!/usr/bin/env python3
"""Stands in for the `claude` (Claude Code), `codex` (Codex) and `opencode` (OpenCode) command-line
storytellers, which need their makers' services and logins. Run as `storyteller.py <program> <args...>`
(the scripts in bin-path/ do this under each program's name). It takes the arguments and stdin that Lorrotia's
CLI transports pass, works out the phase from the prompt (the headings the game writes, or the reply the
prompt asks for), computes a reply from the prompt's own text and prints it in that program's output form.

LORROTIA_STUB_FAIL   "1", or a program or phase name: exit 1 with a message on stderr instead
LORROTIA_STUB_LOG    a file: one JSON line per run with program, model, phase and pid
LORROTIA_STUB_DELAY  seconds to wait before answering
"""
import json, os, re, sys, time, uuid

FLAGS = {  # per program: options taking a value, options that stand alone
    "claude": ({"--model", "--system-prompt", "--output-format"}, {"-p", "--print", "--verbose", "--include-partial-messages"}),
    "codex": ({"--model", "-m"}, {"--json", "--skip-git-repo-check", "--ephemeral"}),
    "opencode": ({"--model", "-m", "--format"}, set()),
}


def usage(message):
    sys.stderr.write(f"error: {message}\n")
    sys.exit(2)


def parse(program, args):
    valued, alone = FLAGS[program]
    options, words = {}, []
    i = 0
    while i < len(args):
        arg = args[i]
        if arg in valued and i + 1 < len(args):
            options["--model" if arg == "-m" else arg] = args[i + 1]
            i += 2
            continue
        if arg in alone:
            options[arg] = True
        elif arg.startswith("-") and arg != "-":
            usage(f"unknown option '{arg}'")
        else:
            words.append(arg)
        i += 1
    return options, words


# ── reading the prompt ────────────────────────────────────────────────────────────────────────────

def section(prompt, *headings):
    """The text under the first heading line that starts with one of `headings`, up to the next heading."""
    for heading in headings:
        match = re.search(r"^" + re.escape(heading) + r".*$", prompt, re.M)
        if match:
            rest = prompt[match.end():]
            end = re.search(r"^# ", rest, re.M)
            return (rest[:end.start()] if end else rest).strip()
    return ""


def first_line(text):
    return text.strip().split("\n", 1)[0].strip()


def sentences(text):
    return [s.strip() for s in re.split(r"(?<=[.!?。！？])\s*", text) if s.strip()]


def named(line):
    """(name, id) from 'Name [id] ...' or '[id] Name: ...'."""
    match = re.match(r"\s*-?\s*(.+?) \[([^\]]+)\]", line)
    if match:
        return match.group(1).strip(), match.group(2)
    match = re.match(r"\s*\[([^\]]+)\] ([^:：]+)", line)
    return (match.group(2).strip(), match.group(1)) if match else ("", "")


def phase_of(prompt):
    def has(*headings):
        return any(re.search(r"^" + re.escape(h), prompt, re.M) for h in headings)
    if has("# INPUT JSON"): return "translate"
    if has("# PAGES TO RETELL", "# 待重述书页"): return "chronicle"
    if has("# WHERE I AM", "# 我所在之处"): return "notes"
    if has("# CHANGES ALREADY APPLIED THIS TURN", "# 本回合已应用的变更"): return "state-keeper"
    if has("# ELAPSED", "# 流逝时间"): return "world-pulse"
    if has("# DICE", "# 骰子检定结果"): return "narrate"
    if has("# PLAYER ACTION", "# 玩家行动"): return "intent"
    return "narrate" if '"narration"' in prompt else "genesis"


# ── computing the reply ───────────────────────────────────────────────────────────────────────────

SKILLS = [(r"sneak|hide|slip|潜|躲", "Stealth"), (r"climb|jump|swim|force|爬|跳|撬", "Athletics"),
          (r"persuade|convince|bargain|ask|说服|劝|打听|问", "Persuasion"), (r"search|look|examine|listen|搜|看|查|听", "Perception")]


def reply(phase, prompt):
    zh = re.search(r"^# [\u4e00-\u9fff]", prompt, re.M) is not None
    t = lambda en, cn: cn if zh else en
    scene = section(prompt, "# SCENE", "# 当前场景")
    place, place_id = named(first_line(scene))
    player, player_id = named(first_line(section(prompt, "# PLAYER CHARACTER", "# 玩家角色", "# PLAYER & INVENTORY", "# 玩家与随身物品")))
    people = [named(line)[0] for line in section(prompt, "# PEOPLE HERE", "# 在场人物").split("\n") if re.search(r"\] — ", line)]
    exit_line = next((line for line in scene.split("\n") if line.startswith(("Exits:", "出口："))), "")
    exits = [(name.strip(), id) for name, id in re.findall(r"([^,，:：\[]+?) \[([^\]]+)\]", exit_line)]
    action = first_line(section(prompt, "# PLAYER ACTION", "# 玩家行动"))
    echo = re.sub(r"我", "你", action) if zh else re.sub(r"\bmy\b", "your", re.sub(r"\bI\b|\bme\b", "you", action)).strip()
    echo = echo[:1].upper() + echo[1:]

    if phase == "intent":
        checks = [{"skill": skill, "dc": 10 + min(8, len(action) // 12), "reason": echo}
                  for pattern, skill in SKILLS if re.search(pattern, action, re.I)][:1]
        return {"echo": echo, "summary": t(f"{echo.rstrip('.')} at {place}.", f"在{place}，{echo.rstrip('。')}。"),
                "checks": checks, "minutes": min(60, 5 + len(action) // 8)}

    if phase == "narrate":
        dice = [line[2:] for line in section(prompt, "# DICE", "# 骰子检定结果").split("\n") if line.startswith("- ")]
        moved = next(((name, id) for name, id in exits if action and name.lower() in action.lower()), None)
        if action:
            told = t(f"At {place}, {echo[:1].lower() + echo[1:].rstrip('.')}.", f"在{place}，{echo.rstrip('。')}。")
        else:
            told = t(f"{place}. ", f"{place}。") + scene.split(":", 1)[-1].split("\n")[0].strip()
        if dice: told += " " + "; ".join(dice) + t(".", "。")
        if moved: told += t(f" You make your way to {moved[0]}.", f"你动身前往{moved[0]}。")
        elif people: told += t(f" {', '.join(people)} {'is' if len(people) == 1 else 'are'} here with you.", f"{'、'.join(people)}就在你身旁。")
        actions = [{"label": t(f"Go to {name}", f"前往{name}"), "command": t(f"I go to {name}.", f"我前往{name}。")}
                   for name, id in exits if (name, id) != moved][:3]
        actions += [{"label": t(f"Talk to {name}", f"与{name}交谈"), "command": t(f"I talk to {name}.", f"我与{name}交谈。")} for name in people][:2]
        changes = [{"op": "move", "character": player_id, "location": moved[1]}] if moved else []
        return {"narration": told, "changes": changes, "actions": actions}

    if phase == "chronicle":
        pages = [p for p in section(prompt, "# PAGES TO RETELL", "# 待重述书页").split("\n\n") if p.strip()]
        firsts = [(sentences(p) or [p])[0].lstrip("> ") for p in pages]
        words = re.sub(r"[.!?。！？,，]", "", firsts[0]).split()
        title = firsts[0][:12].rstrip("，。") if zh else " ".join(words[:6])
        return {"title": title, "description": firsts[-1], "synopsis": " ".join(firsts)[:800]}

    if phase == "notes":
        here, here_id = named(first_line(section(prompt, "# WHERE I AM", "# 我所在之处")))
        turn = [p for p in section(prompt, "# NEWEST TURN", "# 最新回合").split("\n\n") if p.strip() and not p.startswith(("> ", "("))]
        seen = (sentences(turn[-1]) or [turn[-1]])[0] if turn else t(f"I was at {here}.", f"我到过{here}。")
        return {"notes": [{"id": f"at-{here_id}", "category": "Knowledge", "title": here, "text": seen}]}

    if phase == "state-keeper":
        where, _ = named(first_line(section(prompt, "# CURRENT LOCATION", "# 当前地点")))
        newest = first_line(section(prompt, "# NEWEST TURN", "# 最新回合")).lstrip("> ")
        return {"summary": t(f"Ledger checked after: {newest[:80]}", f"账本已按最新回合核对：{newest[:40]}"),
                "changes": [{"op": "set_fact", "key": f"{player_id}-whereabouts", "value": t(f"{player} was last seen at {where}.", f"{player}最后出现在{where}。")}]}

    if phase == "world-pulse":
        head = first_line(section(prompt, "# ROLLED D&D WORLD CATALYST", "# 已掷出的世界变数")).split(" — ")[0]
        elapsed = (re.findall(r"\d+", section(prompt, "# ELAPSED", "# 流逝时间")) or ["0"])[0]
        return {"summary": t(f"The world moves: {head}.", f"世界推移：{head}。"),
                "changes": [{"op": "set_environment", "key": "latest-pulse", "value": t(f"{head} ({elapsed} minutes on)", f"{head}（{elapsed} 分钟后）")}]}

    if phase == "translate":
        start = prompt.index("{", prompt.index("# INPUT JSON"))
        items = json.JSONDecoder().raw_decode(prompt, start)[0]["items"]
        # A stand-in cannot translate: it marks the text for Chinese and strips the mark going back.
        def turn(text):
            if re.search(r"[\u4e00-\u9fff]", text):
                return text[len("【译】"):] if text.startswith("【译】") else "[EN] " + text
            return text[len("[EN] "):] if text.startswith("[EN] ") else "【译】" + text
        return {"items": {key: turn(text) for key, text in items.items()}}

    # genesis: the spine comes from the world's premise, its backdrop and the people in it
    world = re.search(r"^# (?:WORLD: |世界：)(.*)\n(.*)", prompt, re.M)
    name, premise = (world.group(1), world.group(2)) if world else (place, "")
    backdrop = section(prompt, "# OPENING BACKDROP", "# 开篇序幕")
    others = re.findall(r"^- (.+?) \[([^\]]+)\] (?:at|位于) (.+?)[.。] ?(?:Goal|目标)：?:? ?(.*?)(?: \||$)", prompt, re.M)
    fronts = [{"id": f"{id}-design", "title": t(f"{who}'s design", f"{who}的图谋"), "impulse": goal,
               "portents": [t(f"{who} is seen about {where}.", f"有人在{where}见到{who}。"), t(f"{who} moves openly: {goal}", f"{who}公然行动：{goal}")]}
              for who, id, where, goal in others[:3]]
    crisis = (sentences(premise) or sentences(backdrop) or [name])[0]
    return {"summary": t(f"Spine woven for {name}.", f"已为{name}立定主线。"),
            "changes": [{"op": "set_spine", "centralCrisis": crisis, "playerAnchor": t(f"{player} at {place}.", f"{player}身在{place}。"), "fronts": fronts}]}


# ── answering as each program does ────────────────────────────────────────────────────────────────

def emit(event):
    print(json.dumps(event, ensure_ascii=False), flush=True)


def main():
    program, args = sys.argv[1], sys.argv[2:]
    options, words = parse(program, args)
    model = options.get("--model")
    if program == "claude" and not (options.get("-p") or options.get("--print")):
        usage("this stand-in answers in print mode (-p) only")
    if program == "codex":
        if words[:1] != ["exec"]: usage("this stand-in answers `codex exec` only")
        if not options.get("--skip-git-repo-check") and not any(os.path.isdir(os.path.join(d, ".git")) for d in parents(os.getcwd())):
            sys.stderr.write("Not inside a trusted directory and --skip-git-repo-check was not specified.\n")
            sys.exit(1)
    if program == "opencode" and words[:1] != ["run"]:
        usage("this stand-in answers `opencode run` only")

    stdin = sys.stdin.read()
    if program == "codex":
        prompt = stdin if words[1:] in ([], ["-"]) else " ".join(words[1:]) + "\n\n" + stdin
    elif program == "opencode":
        prompt = " ".join(words[1:]) + "\n" + stdin
    else:
        prompt = stdin
    phase = phase_of(prompt)

    if os.environ.get("LORROTIA_STUB_LOG"):
        with open(os.environ["LORROTIA_STUB_LOG"], "a", encoding="utf-8") as log:
            log.write(json.dumps({"program": program, "model": model, "phase": phase, "pid": os.getpid()}) + "\n")
    fail = os.environ.get("LORROTIA_STUB_FAIL", "")
    if fail and fail in ("1", program, phase):
        sys.stderr.write(f"{program}: the stand-in was told to fail ({phase}).\n")
        sys.exit(1)
    time.sleep(float(os.environ.get("LORROTIA_STUB_DELAY") or 0))

    text = json.dumps(reply(phase, prompt), ensure_ascii=False)
    session = str(uuid.uuid4())
    if program == "claude" and options.get("--output-format") == "stream-json":
        if not options.get("--verbose"):
            usage("When using --print, --output-format=stream-json requires --verbose")
        emit({"type": "system", "subtype": "init", "model": model, "cwd": os.getcwd(), "session_id": session})
        if options.get("--include-partial-messages"):
            emit({"type": "stream_event", "event": {"type": "message_start"}, "session_id": session})
            for i in range(0, len(text), 24):
                emit({"type": "stream_event", "event": {"type": "content_block_delta", "index": 0,
                      "delta": {"type": "text_delta", "text": text[i:i + 24]}}, "session_id": session})
            emit({"type": "stream_event", "event": {"type": "message_stop"}, "session_id": session})
        emit({"type": "assistant", "message": {"model": model, "role": "assistant", "content": [{"type": "text", "text": text}]}, "session_id": session})
        emit({"type": "result", "subtype": "success", "is_error": False, "result": text, "session_id": session})
    elif program == "codex" and options.get("--json"):
        emit({"type": "thread.started", "thread_id": session})
        emit({"type": "turn.started"})
        emit({"type": "item.completed", "item": {"id": "item_0", "type": "agent_message", "text": text}})
        emit({"type": "turn.completed", "usage": {"input_tokens": len(prompt) // 4, "output_tokens": len(text) // 4}})
    elif program == "opencode" and options.get("--format") == "json":
        now = int(time.time() * 1000)
        emit({"type": "step_start", "timestamp": now, "sessionID": session, "part": {"type": "step-start"}})
        emit({"type": "text", "timestamp": now, "sessionID": session, "part": {"type": "text", "text": text, "time": {"start": now, "end": now}}})
        emit({"type": "step_finish", "timestamp": now, "sessionID": session, "part": {"type": "step-finish", "reason": "stop"}})
    else:
        print(text)


def parents(folder):
    while True:
        yield folder
        if os.path.dirname(folder) == folder: return
        folder = os.path.dirname(folder)


if __name__ == "__main__":
    main()
