// Stand-in for the bundled Pi agent CLI, which is not part of this repository. Run as
// `node agent.mjs --daemon`, it reads one JSON request per line on stdin and answers on stdout the
// way PiAgent expects: {"reqId","type":"delta","text"} with the model's reply, then
// {"reqId","type":"done"}, or {"reqId","type":"error","text"} when the call fails. It calls the
// configured provider itself: OpenAI-compatible chat completions (also used for Ollama at
// <baseURL>/v1) or Anthropic messages. The timeline tool is not offered to the model.
import { createInterface } from "node:readline";

const send = (value) => process.stdout.write(JSON.stringify(value) + "\n");

async function ask(p) {
  const turns = [...(p.history ?? []).map((m) => ({ role: m.role, content: m.text })), { role: "user", content: p.prompt }];
  const images = p.images ?? [];
  const base = p.baseURL.replace(/\/+$/, "");
  if (p.provider === "anthropic") {
    if (images.length) turns.at(-1).content = [...images.map((data) => ({ type: "image", source: { type: "base64", media_type: "image/jpeg", data } })), { type: "text", text: p.prompt }];
    const res = await fetch(`${base}/v1/messages`, {
      method: "POST",
      headers: { "content-type": "application/json", "x-api-key": p.apiKey, "anthropic-version": "2023-06-01" },
      body: JSON.stringify({ model: p.model, system: p.system, max_tokens: p.maxTokens, messages: turns }),
    });
    const body = await res.json();
    if (!res.ok) throw new Error(body?.error?.message ?? `HTTP ${res.status}`);
    return body.content.filter((c) => c.type === "text").map((c) => c.text).join("");
  }
  if (images.length) turns.at(-1).content = [{ type: "text", text: p.prompt }, ...images.map((data) => ({ type: "image_url", image_url: { url: `data:image/jpeg;base64,${data}` } }))];
  const url = p.provider === "ollama" ? `${base}/v1/chat/completions` : `${base}/chat/completions`;
  const headers = { "content-type": "application/json" };
  if (p.apiKey) headers.authorization = `Bearer ${p.apiKey}`;
  const res = await fetch(url, {
    method: "POST",
    headers,
    body: JSON.stringify({ model: p.model, max_tokens: p.maxTokens, messages: [{ role: "system", content: p.system }, ...turns] }),
  });
  const body = await res.json();
  if (!res.ok) throw new Error(body?.error?.message ?? `HTTP ${res.status}`);
  return body.choices?.[0]?.message?.content ?? "";
}

for await (const line of createInterface({ input: process.stdin })) {
  if (!line.trim()) continue;
  const { reqId, type, payload } = JSON.parse(line);
  if (type !== "request") continue;
  try {
    send({ reqId, type: "delta", text: await ask(payload) });
    send({ reqId, type: "done" });
  } catch (error) {
    send({ reqId, type: "error", text: String(error?.message ?? error) });
  }
}
