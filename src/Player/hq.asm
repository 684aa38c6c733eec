; hq.asm - HQ DAC player: CPC with 4 MB expansion RAM, CODE.BIN at #9000.
; HqDac.export assembles it next to hq_config.asm (HQ_BANKS, HQ_LAST_PAIRS,
; HQ_CHANNELS) and hq_banks.asm (256 OUT (C),C port words, one per RAM bank).
; DISC.BAS calls:
;   &9000    AY silent (tone/noise off, volumes 0), base RAM back
;   &9003,k  page RAM bank k in at #4000 (k at (IX))
;   &9006    play, interrupts off: each bank from #4000, one byte every 74 us,
;            low nibble to AY register low(HQ_CHANNELS), high nibble to
;            high(HQ_CHANNELS); last bank HQ_LAST_PAIRS pairs; Esc checked
;            between banks; returns silent with base RAM and the interrupt
;            state it was called with.
; AY writes go through the 8255: port A #F4xx carries the register or value,
; port C #F6xx latches (#C0), writes (#80) or idles (0).
; Time in us (NOPs). The play loop keeps two register sets, swapped by exx:
;   P (active at loop): B=#F6 C=#C0 D=#80 E=bank, HL=sample pointer
;   Q: B=#F4, D/E=volume registers, H=nibble table page, L=sample byte

 include "hq_config.asm"

 org #9000
 jp init
 jp page
 jp play

init:
 ld bc,#7fc0
 out (c),c
 ld de,#073f
 call ay
 ld de,#0800
 call ay
 ld de,#0900
 call ay
 ld de,#0a00
 jp ay

page:
 ld l,(ix+0)
 ld h,0
 add hl,hl
 ld de,banks
 add hl,de
 ld c,(hl)
 inc hl
 ld b,(hl)
 out (c),c
 ret

; AY register D = E
ay:
 ld b,#f4
 out (c),d
 ld bc,#f6c0
 out (c),c
 out (c),0
 ld b,#f4
 out (c),e
 ld bc,#f680
 out (c),c
 out (c),0
 ret

play:
 ld a,i
 push af
 di
 push ix
 exx
 push bc
 push de
 push hl
 ld b,#f4
 ld d,HQ_CHANNELS & 255
 ld e,HQ_CHANNELS >> 8
 ld h,nibble >> 8
 exx
 ld d,#80
 ld e,0
 jp start

; 74 us a byte, 148 a pair
loop:
 ld a,(hl)          ; 2  first byte (even address)
 exx                ; 1
 out (c),d          ; 4  register low
 ld l,a             ; 1
 and #0f            ; 2
 exx                ; 1
 out (c),c          ; 4  latch
 out (c),0          ; 4
 exx                ; 1
 out (c),a          ; 4  low nibble
 ld a,(hl)          ; 2  high nibble
 exx                ; 1
 out (c),d          ; 4  write
 out (c),0          ; 4
 exx                ; 1
 out (c),e          ; 4  register high
 exx                ; 1
 out (c),c          ; 4  latch
 out (c),0          ; 4
 exx                ; 1
 out (c),a          ; 4  high nibble
 exx                ; 1
 out (c),d          ; 4  write
 out (c),0          ; 4  = 63
 inc l              ; 1
 dec ix             ; 3
 nop 7              ; 7  = 74
 ld a,(hl)          ; 2  second byte (odd address), same timing
 exx
 out (c),d
 ld l,a
 and #0f
 exx
 out (c),c
 out (c),0
 exx
 out (c),a
 ld a,(hl)
 exx
 out (c),d
 out (c),0
 exx
 out (c),e
 exx
 out (c),c
 out (c),0
 exx
 out (c),a
 exx
 out (c),d
 out (c),0          ; 63
 inc hl             ; 2
 ld a,ixh           ; 2
 or ixl             ; 2
 nop 2              ; 2
 jp nz,loop         ; 3  = 74

 ld a,e             ; bank done
 cp HQ_BANKS-1
 jr z,stop
 ld bc,#f40e        ; Esc: keyboard line 8 bit 2, through AY register 14
 out (c),c
 ld bc,#f6c0
 out (c),c
 ld bc,#f792        ; port A input, port C 0
 out (c),c
 ld bc,#f648        ; read, line 8
 out (c),c
 ld b,#f4
 in a,(c)
 ld bc,#f782        ; port A output, port C 0
 out (c),c
 bit 2,a
 jr z,stop
 inc e
start:
 ld ix,#2000
 ld a,e
 cp HQ_BANKS-1
 jr nz,full
 ld ix,HQ_LAST_PAIRS
full:
 ld l,a
 ld h,0
 add hl,hl
 ld bc,banks
 add hl,bc
 ld c,(hl)
 inc hl
 ld b,(hl)
 out (c),c
 ld hl,#4000
 ld bc,#f6c0
 jp loop

stop:
 call init
 exx
 pop hl
 pop de
 pop bc
 exx
 pop ix
 pop af
 ret po
 ei
 ret

banks:
 include "hq_banks.asm"

; high nibble of each byte
 align 256
nibble:
 ds 16,0
 ds 16,1
 ds 16,2
 ds 16,3
 ds 16,4
 ds 16,5
 ds 16,6
 ds 16,7
 ds 16,8
 ds 16,9
 ds 16,10
 ds 16,11
 ds 16,12
 ds 16,13
 ds 16,14
 ds 16,15
