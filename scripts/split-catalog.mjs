// Splits the full catalog into the two files the product ships:
//   catalog-public.json.gz  every tweak and repair with its name, description, badges and detect
//                           probes, marked "public", without apply/revert/fix or the NVIDIA profile;
//                           the App embeds it as the resource ObvoLia.catalog-public.json.gz
//                           (ProRecipe.LoadPublic).
//   recipe.json             { tweaks: { id: { apply, revert } }, repairs: { id: { fix } },
//                           nvidia: { baseProfileNip } }, the Pro recipe that ProRecipe.Merge lays
//                           over the public catalog; the .nip travels as base64.
// Usage: node scripts/split-catalog.mjs [catalog.json] [outDir]
// Defaults: ObvoLia.Core/catalog/catalog.json and ObvoLia.Core/obj/catalog.
import { mkdirSync, readFileSync, writeFileSync } from 'node:fs';
import { dirname, join, resolve } from 'node:path';
import { fileURLToPath } from 'node:url';
import { gzipSync } from 'node:zlib';

const root = resolve(dirname(fileURLToPath(import.meta.url)), '..');
const source = process.argv[2] ?? join(root, 'ObvoLia.Core', 'catalog', 'catalog.json');
const outDir = process.argv[3] ?? join(root, 'ObvoLia.Core', 'obj', 'catalog');

const { nvidia, ...full } = JSON.parse(readFileSync(source, 'utf8'));
const recipe = { tweaks: {}, repairs: {}, nvidia: { baseProfileNip: Buffer.from(nvidia.baseProfile).toString('base64') } };

const tweaks = full.tweaks.map(({ apply, revert, ...visible }) => {
  recipe.tweaks[visible.id] = { apply, revert };
  return visible;
});
const repairs = full.repairs.map(({ fix, ...visible }) => {
  recipe.repairs[visible.id] = { fix };
  return visible;
});
const pub = { ...full, tweaks, repairs, public: true };

mkdirSync(outDir, { recursive: true });
writeFileSync(join(outDir, 'catalog-public.json.gz'), gzipSync(JSON.stringify(pub)));
writeFileSync(join(outDir, 'recipe.json'), JSON.stringify(recipe, null, 2) + '\n');
console.log(`split-catalog: ${tweaks.length} tweaks, ${repairs.length} repairs -> ${outDir}`);
